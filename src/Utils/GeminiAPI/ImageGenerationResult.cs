using System.Collections.Generic;
using System.Drawing;

namespace GalneTix.Utils.GeminiAPI
{
    /// <summary>
    /// Classe per gestire risultati di generazione immagini da Gemini API
    /// </summary>
    public class ImageGenerationResult
    {
        /// <summary>
        /// Risultato principale (prima immagine generata)
        /// </summary>
        public Bitmap Image { get; set; }
        
        /// <summary>
        /// Tutte le immagini generate
        /// </summary>
        public List<Bitmap> Images { get; set; } = new List<Bitmap>();
        
        /// <summary>
        /// Indica se la generazione è avvenuta con successo
        /// </summary>
        public bool Success { get; set; } = false;
        
        /// <summary>
        /// Messaggio di errore (se presente)
        /// </summary>
        public string ErrorMessage { get; set; }
        
        /// <summary>
        /// Risposta raw da Gemini (per debug)
        /// </summary>
        public string RawResponse { get; set; }
    }
}
