namespace UnInstallAgentUtilities.Properties
{
    /// <summary>
    /// Strongly typed access to Properties\Resources.resx, in the form the resource designer
    /// writes it.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("UnInstallAgentUtilities.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap installerLeftBG
        {
            get
            {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("installerLeftBG", resourceCulture)));
            }
        }

        internal static global::System.Drawing.Bitmap _07_uninstall_agent
        {
            get
            {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("_07_uninstall_agent", resourceCulture)));
            }
        }
    }
}
