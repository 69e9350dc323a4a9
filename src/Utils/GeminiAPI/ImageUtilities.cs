using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel.Types;

namespace GalneTix.Utils.GeminiAPI
{
    /// <summary>
    /// Utilità per la manipolazione delle immagini, principalmente per l'integrazione con l'API Gemini
    /// </summary>
    public static class ImageUtilities
    {
        /// <summary>
        /// Ridimensiona un'immagine mantenendo le proporzioni
        /// </summary>
        /// <param name="image">Immagine da ridimensionare</param>
        /// <param name="maxWidth">Larghezza massima dell'immagine risultante</param>
        /// <param name="maxHeight">Altezza massima dell'immagine risultante</param>
        /// <returns>Immagine ridimensionata</returns>
        public static Bitmap ResizeImage(Bitmap image, int maxWidth, int maxHeight)
        {
            if (image == null)
                return null;
                
            // The smaller ratio keeps both sides within the limits and keeps the proportions. For
            // example, 2000x1000 into 1024x1024 gives a ratio of 0.512 and a size of 1024x512. A
            // small image gets a ratio above 1 and is enlarged.
            double ratio = Math.Min((double)maxWidth / image.Width, (double)maxHeight / image.Height);
            // The cast truncates. A result under 1 pixel becomes 0, and the Bitmap constructor
            // then throws.
            int newWidth = (int)(image.Width * ratio);
            int newHeight = (int)(image.Height * ratio);
            
            // The output is always 32-bit ARGB, whatever the source format, so transparency is
            // kept.
            Bitmap resized = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);
            
            using (Graphics graphics = Graphics.FromImage(resized))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
            }
            
            return resized;
        }

        /// <summary>
        /// Verifica se un file è un'immagine valida
        /// </summary>
        /// <param name="imagePath">Percorso del file</param>
        /// <returns>True se il file è un'immagine valida</returns>
        public static bool IsValidImage(string imagePath)
        {
            if (!File.Exists(imagePath))
                return false;

            try
            {
                // The image is fully decoded, so a file with an image extension but corrupt
                // content returns false. The using block releases the file lock at once.
                using (Image img = Image.FromFile(imagePath))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Salva un'immagine in un file
        /// </summary>
        /// <param name="image">Immagine da salvare</param>
        /// <param name="directory">Directory di destinazione</param>
        /// <param name="filename">Nome del file (senza estensione)</param>
        /// <param name="format">Formato immagine</param>
        /// <returns>Percorso del file salvato</returns>
        public static string SaveImageToFile(Bitmap image, string directory, string filename, ImageFormat format)
        {
            if (image == null)
                return null;
                
            // Crea la directory se non esiste
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
                
            // Determina l'estensione in base al formato
            string extension = ".png";
            // Any format other than Jpeg, Gif or Bmp keeps the ".png" extension, even when the
            // data written is in another format.
            if (format == ImageFormat.Jpeg) extension = ".jpg";
            else if (format == ImageFormat.Gif) extension = ".gif";
            else if (format == ImageFormat.Bmp) extension = ".bmp";
            
            string fullPath = Path.Combine(directory, filename + extension);
            image.Save(fullPath, format);
            
            return fullPath;
        }

        /// <summary>
        /// Converte un'immagine in stringa Base64
        /// </summary>
        /// <param name="image">Immagine da convertire</param>
        /// <returns>Stringa Base64</returns>
        public static string ImageToBase64(Bitmap image)
        {
            if (image == null)
                return null;
                
            using (MemoryStream ms = new MemoryStream())
            {
                // The output is always PNG, whatever the source format, so the base64 text decodes
                // to PNG bytes.
                image.Save(ms, ImageFormat.Png);
                byte[] imageBytes = ms.ToArray();
                return Convert.ToBase64String(imageBytes);
            }
        }
        
        /// <summary>
        /// Converte una stringa Base64 in immagine
        /// </summary>
        /// <param name="base64String">Stringa Base64</param>
        /// <returns>Immagine</returns>
        public static Bitmap Base64ToImage(string base64String)
        {
            // A null or empty string returns null. Text that is not base64, or not an image, also
            // returns null instead of throwing.
            if (string.IsNullOrEmpty(base64String))
                return null;
                
            try
            {
                byte[] imageBytes = Convert.FromBase64String(base64String);
                // The stream stays open for the life of the bitmap, as GDI+ requires.
                MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
                return new Bitmap(ms);
            }
            catch
            {
                return null;
            }
        }
    }
}
