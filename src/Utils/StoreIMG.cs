namespace GalneTix.Utils
{
    /// <summary>
    /// Image-folder state of a view-capture component: the number of images in its folder, the
    /// folder, and the last image saved.
    /// </summary>
    public class StoreIMG
    {
        public int counter;
        public string folderpath;
        public bool stored;
        public string filepath;
    }
}
