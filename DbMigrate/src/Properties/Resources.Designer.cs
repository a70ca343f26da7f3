namespace DbMigrate.Properties
{
    /// <summary>The images of Properties/Resources.resx.</summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("DbMigrate.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap grab
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("grab"); }
        }

        internal static global::System.Drawing.Bitmap grabbing
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("grabbing"); }
        }

        internal static global::System.Drawing.Bitmap waiting
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("waiting"); }
        }
    }
}
