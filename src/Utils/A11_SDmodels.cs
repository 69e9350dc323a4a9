/*
 * Holds six string properties with lowercase names and no behaviour of its own; any mapping to or
 * from data relies on those names.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Grasshopper.GUI.Canvas;

namespace GalneTix.Utils
{
    internal class A11_SDmodels
    {
        public string title { get; set; }
        public string model_name { get; set; }
        public string hash {  get; set; }
        public string sha256 { get; set; }
        public string filename { get; set; }
        public string config {  get; set; }
    }
}
