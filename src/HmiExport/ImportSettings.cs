/*
 * A plain settings holder with nine fields, each exposed through a get/set property that stores
 * and returns the value unchanged, with no checks. The two flags start true and the seven strings
 * start null.
 */
namespace HmiExport
{
    public class ImportSettings
    {
        /// <summary>
        /// Starts true, so a new instance counts as enabled until a caller sets it false.
        /// </summary>
        private bool isEnabled = true;

        private string name;

        private string path;

        private string author;

        private string version;

        private string comment;

        private string category;

        private string tag;

        /// <summary>
        /// Also starts true; unlike the string fields, it never reads as unset.
        /// </summary>
        private bool isVisible = true;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public string Author
        {
            get { return author; }
            set { author = value; }
        }

        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        public string Category
        {
            get { return category; }
            set { category = value; }
        }

        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }
    }

}
