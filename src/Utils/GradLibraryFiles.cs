/*
 * Carries file paths, names, extensions and checksums as separate collections; nothing keeps them
 * aligned.
 */
using System.Collections.Generic;

namespace GalneTix.Utils {   
    class GradLibraryFiles{
        public string[] FilesPathList { get; set; }
        public List<string> FilesNameList { get; set; }
        public List<string> FilesExtList { get; set; }
        public List<string> Checksum { get; set; } 
    }
}
