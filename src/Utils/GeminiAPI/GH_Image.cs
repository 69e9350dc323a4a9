using System;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GalneTix.Utils.GeminiAPI
{
    /// <summary>
    /// Classe personalizzata per rappresentare un'immagine in Grasshopper
    /// Questo tipo viene utilizzato principalmente per l'integrazione con l'API Gemini
    /// </summary>
    public class GH_Image : GH_Goo<Bitmap>
    {
        /// <summary>
        /// Costruttore predefinito
        /// </summary>
        public GH_Image()
        {
        }
        
        /// <summary>
        /// Costruttore con un'immagine bitmap
        /// </summary>
        public GH_Image(Bitmap bitmap) : base(bitmap)
        {
        }
        
        /// <summary>
        /// Verifica se l'immagine è valida
        /// </summary>
        public override bool IsValid => Value != null;
        
        /// <summary>
        /// Nome del tipo di dati
        /// </summary>
        public override string TypeName => "Image";
        
        /// <summary>
        /// Descrizione del tipo di dati
        /// </summary>
        public override string TypeDescription => "Bitmap Image";
        
        /// <summary>
        /// Crea una copia dell'immagine
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            if (Value == null)
                return new GH_Image();
            
            // Clone gives the copy its own Bitmap, so disposing one GH_Image does not affect the
            // other.
            return new GH_Image((Bitmap)Value.Clone());
        }
        
        /// <summary>
        /// Converte l'immagine in stringa (per il debug)
        /// </summary>
        public override string ToString()
        {
            if (Value == null)
                return "Null Image";
            
            return $"Image: {Value.Width}x{Value.Height}px";
        }
        
        /// <summary>
        /// Conversione da altri tipi
        /// </summary>
        public override bool CastFrom(object source)
        {
            // Da immagine
            if (source is Bitmap bitmap)
            {
                // The caller's Bitmap is stored as is, not copied, so changes or disposal by the
                // caller show through this value.
                Value = bitmap;
                return true;
            }
            
            // Da stringa (percorso file o base64)
            if (source is string path)
            {
                // Da percorso file
                if (File.Exists(path))
                {
                    // A file that exists but cannot be read as an image is not an error. The same
                    // string is then tried as base64 text.
                    try
                    {
                        Value = new Bitmap(path);
                        return true;
                    }
                    catch { }
                }
                
                // Da base64
                try
                {
                    // Prova a decodificare come base64
                    byte[] imageBytes = Convert.FromBase64String(path);
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        // Any failure, whether bad base64 text or bytes that are not an image, is
                        // swallowed and the method returns false. Any other source type also
                        // returns false.
                        using (var decoded = new Bitmap(ms))
                            Value = new Bitmap(decoded);
                        return true;
                    }
                }
                catch { }
            }
            
            return false;
        }
        
        /// <summary>
        /// Conversione verso altri tipi
        /// </summary>
        public override bool CastTo<Q>(ref Q target)
        {
            // Converti in stringa
            if (typeof(Q).IsAssignableFrom(typeof(string)))
            {
                // A null image still casts to a string, giving the text "Null Image" rather than
                // failing.
                if (Value == null)
                {
                    target = (Q)(object)"Null Image";
                    return true;
                }
                
                // Salva l'immagine in un file temporaneo e restituisci il percorso
                string tempFile = Path.Combine(Path.GetTempPath(), $"GH_Image_{Guid.NewGuid()}.png");
                // Each cast writes a new PNG named with a fresh GUID into the temp folder and
                // returns its path. These files are never deleted here.
                Value.Save(tempFile, System.Drawing.Imaging.ImageFormat.Png);
                target = (Q)(object)tempFile;
                return true;
            }
            
            // Converti in mesh (per semplice visualizzazione in Grasshopper)
            if (typeof(Q).IsAssignableFrom(typeof(GH_Mesh)))
            {
                // A null image cannot become a mesh, so the mesh cast returns false.
                if (Value == null) return false;
                
                // Crea una semplice mesh rettangolare con la texture dell'immagine
                Mesh mesh = CreateImageMesh(Value);
                if (mesh == null) return false;
                
                GH_Mesh ghMesh = new GH_Mesh(mesh);
                target = (Q)(object)ghMesh;
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Crea una mesh con la texture dell'immagine
        /// </summary>
        private Mesh CreateImageMesh(Bitmap image)
        {
            try
            {
                // The mesh is one pixel per model unit. A 1024x768 image gives a 1024 by 768
                // rectangle on the XY plane at Z=0.
                double width = image.Width;
                double height = image.Height;
                
                Mesh mesh = new Mesh();
                
                // Crea un rettangolo con una faccia a quattro vertici
                mesh.Vertices.Add(0.0f, 0.0f, 0.0f);
                mesh.Vertices.Add(width, 0.0, 0.0);
                mesh.Vertices.Add(width, height, 0.0);
                mesh.Vertices.Add(0.0, height, 0.0);
                
                // The vertices run counterclockwise from the origin, so this quad faces +Z.
                mesh.Faces.AddFace(0, 1, 2, 3);
                
                // Aggiungi le coordinate UV per il mapping della texture
                mesh.TextureCoordinates.Add(0.0f, 0.0f);
                // The UVs follow the same vertex order, so each corner of the quad maps to the
                // matching corner of the texture.
                mesh.TextureCoordinates.Add(1.0f, 0.0f);
                mesh.TextureCoordinates.Add(1.0f, 1.0f);
                mesh.TextureCoordinates.Add(0.0f, 1.0f);
                
                return mesh;
            }
            catch
            {
                return null;
            }
        }
    }
}
