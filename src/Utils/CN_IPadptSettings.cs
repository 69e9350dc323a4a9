/*
 * Wraps an AdvancedWeighting list that starts empty, so callers can add to it without a null
 * check.
 */
using System.Collections.Generic;

namespace GalneTix.Utils {            
    class CN_IPadptSettings {
        public List<double> AdvancedWeighting { get; set; }

        public CN_IPadptSettings () {
            AdvancedWeighting = new List<double>();
        }
    }
}
