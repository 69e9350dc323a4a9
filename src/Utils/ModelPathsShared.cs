/*
 * Keeps five model directory paths as process-wide settings and turns them into command-line
 * flags. A path is used only when it is not blank and Directory.Exists finds it, and the flags
 * come in the order checkpoints, LoRA, VAE, embeddings, hypernetworks.
 * GenerateModelPathArgumentsList returns each flag and its path as separate items.
 * GenerateModelPathArguments returns one space-joined string with each trimmed path in single
 * quotes.
 */
using GH_IO.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalneTix.Utils {
    public static class ModelPathsShared {
        // Checkpoints models path
        public static string CheckpointsPath { get; set; } = "";
        
        // LoRA models path
        public static string LoraPath { get; set; } = "";
        
        // VAE models path
        public static string VaePath { get; set; } = "";
        
        // Embeddings path
        public static string EmbeddingsPath { get; set; } = "";
        
        // Hypernetworks path
        public static string HypernetworkPath { get; set; } = "";
        
        /// Check if all paths are empty
        public static bool AreAllPathsEmpty() {
            // Tests only for blank text, not whether the folder exists, so a path to a missing
            // folder makes this false even though both generators emit nothing for it.
            return string.IsNullOrWhiteSpace(CheckpointsPath) && 
                   string.IsNullOrWhiteSpace(LoraPath) && 
                   string.IsNullOrWhiteSpace(VaePath) && 
                   string.IsNullOrWhiteSpace(EmbeddingsPath) && 
                   string.IsNullOrWhiteSpace(HypernetworkPath);
        }
        
        /// Generate argument list for all custom model paths
        public static List<string> GenerateModelPathArgumentsList() {
            // Example: with only LoraPath set to an existing C:\models\lora, the result is the two
            // items --lora-dir and C:\models\lora. Each path is added untrimmed as its own item.
            var args = new List<string>();
            
            if (!string.IsNullOrWhiteSpace(CheckpointsPath) && Directory.Exists(CheckpointsPath)) {
                args.Add("--ckpt-dir");
                args.Add(CheckpointsPath);
            }
            if (!string.IsNullOrWhiteSpace(LoraPath) && Directory.Exists(LoraPath)) {
                args.Add("--lora-dir");
                args.Add(LoraPath);
            }
            if (!string.IsNullOrWhiteSpace(VaePath) && Directory.Exists(VaePath)) {
                args.Add("--vae-dir");
                args.Add(VaePath);
            }
            if (!string.IsNullOrWhiteSpace(EmbeddingsPath) && Directory.Exists(EmbeddingsPath)) {
                args.Add("--embeddings-dir");
                args.Add(EmbeddingsPath);
            }
            if (!string.IsNullOrWhiteSpace(HypernetworkPath) && Directory.Exists(HypernetworkPath)) {
                args.Add("--hypernetwork-dir");
                args.Add(HypernetworkPath);
            }
            
            return args;
        }

        /// Generate argument string for all custom model paths
        public static string GenerateModelPathArguments() {
            // Example: existing folders C:\ckpt for CheckpointsPath and C:\vae for VaePath give
            // --ckpt-dir 'C:\ckpt' --vae-dir 'C:\vae'. With no usable path, the result is the
            // empty string.
            var args = new List<string>();
            
            if (!string.IsNullOrWhiteSpace(CheckpointsPath) && Directory.Exists(CheckpointsPath)) {
                // Trimming affects only the quoted text; Directory.Exists above was given the
                // untrimmed value.
                string cleanPath = CheckpointsPath.Trim();  
                args.Add($"--ckpt-dir '{cleanPath}'");
            }
            if (!string.IsNullOrWhiteSpace(LoraPath) && Directory.Exists(LoraPath)) {
                string cleanPath = LoraPath.Trim(); 
                args.Add($"--lora-dir '{cleanPath}'");
            }
            if (!string.IsNullOrWhiteSpace(VaePath) && Directory.Exists(VaePath)) {
                string cleanPath = VaePath.Trim();  
                args.Add($"--vae-dir '{cleanPath}'");
            }
            if (!string.IsNullOrWhiteSpace(EmbeddingsPath) && Directory.Exists(EmbeddingsPath)) {
                string cleanPath = EmbeddingsPath.Trim(); 
                args.Add($"--embeddings-dir '{cleanPath}'");
            }
            if (!string.IsNullOrWhiteSpace(HypernetworkPath) && Directory.Exists(HypernetworkPath)) {
                string cleanPath = HypernetworkPath.Trim();  
                args.Add($"--hypernetwork-dir '{cleanPath}'");
            }
            
            return args.Count > 0 ? string.Join(" ", args) : "";
        }
        
        /// Clear all paths
        public static void ClearAllPaths() {
            // After this, AreAllPathsEmpty returns true and both generators return an empty
            // result.
            CheckpointsPath = "";
            LoraPath = "";
            VaePath = "";
            EmbeddingsPath = "";
            HypernetworkPath = "";
        }
        
        /// Check if a specific path is valid
        /// <param name="path">Path to check</param>
        /// <returns>True if path is not empty and exists</returns>
        public static bool IsValidPath(string path) {
            // Applies the same test that each generator uses before it emits a path's flag.
            return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);
        }
        
    }
}
