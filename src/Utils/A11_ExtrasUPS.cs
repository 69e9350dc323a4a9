using System;
using Newtonsoft.Json;

namespace GalneTix.Utils
{
    internal class A11_ExtrasUPS
    {
        public string name { get; set; }
        public string model_name { get; set; }
        public string model_path { get; set; }
        public string model_url { get; set; }
        private double? _scale; // Usa un campo di supporto

        /// <summary>
        /// Null stays null, and a value that fails conversion is stored as null rather than thrown,
        /// so one bad listing entry does not stop deserialization.
        /// </summary>
        [JsonProperty("scale")] // Assicura che la chiave JSON sia "scale"
        public double? scale
        {
            get => _scale; // Ritorna il valore del campo di supporto
            set
            {
                if (value == null)
                {
                    _scale = null;
                    return;
                }

                try
                {
                    _scale = Convert.ToDouble(value);
                }
                catch
                {
                    _scale = null;
                }
            }
        }
    }
}
