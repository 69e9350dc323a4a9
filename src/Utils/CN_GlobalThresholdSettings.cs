/*
 * Holds process-wide threshold and resolution values that any code can change; the static
 * constructor sets them to 100, 200 and 512 before first use.
 */
namespace GalneTix.Utils {
    public static class CN_GlobalThresholdSettings {
        public static double ThresholdA { get; set; }
        public static double ThresholdB { get; set; }
        public static int ProcessorRes { get; set; }
        
        static CN_GlobalThresholdSettings() {
            ThresholdA = 100;
            ThresholdB = 200;
            ProcessorRes = 512;
        }
    }
}
