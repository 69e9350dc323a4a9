/*
 * Holds one set of CN arguments as plain data: the nested CNArgs carries the settings, and the
 * outer class pairs it with an original image string, a selected mode index and an untyped
 * advancedSettings object.
 */
using System.Collections.Generic;

namespace GalneTix.Utils {
    class CNParameters {
        /// <summary>
        /// Only enabled, processor_res, pulid_mode, both thresholds and input_mode get defaults
        /// here; every other member starts as null, 0 or false, and advanced_weighting stays null
        /// until assigned.
        /// </summary>
        public class CNArgs {
            public bool enabled { get; set; } = true;
            public string image { get; set; }
            public string module { get; set; }
            public string model { get; set; }    
            public double weight { get; set; }
            public string resize_mode { get; set; }
            public bool low_vram { get; set; }
            public double guidance_start { get; set; }
            public double guidance_end { get; set; }
            public string control_mode { get; set; }
            public bool pixel_perfect { get; set; }
            public int processor_res { get; set; } = 512;
            public string pulid_mode { get; set; } = "Fidelity";
            public List<double> advanced_weighting { get; set; }
            /// <summary>
            /// These 0.5 defaults do not come from CN_GlobalThresholdSettings, whose values start
            /// at 100 and 200.
            /// </summary>
            public double threshold_a { get; set; } = 0.5;
            public double threshold_b { get; set; } = 0.5;
            public string input_mode { get; set; } = "simple";
        }
        
        public CNArgs args { get; set; }
        public string originalImage { get; set; }
        public int selectedMode { get; set; }
        public object advancedSettings { get; set; }
    }    
}
