using System.Drawing;

namespace PriroVel.Properties {
    /// <summary>
    /// The form's icon, embedded in the assembly (braritor.ico is a blank placeholder).
    /// </summary>
    internal class Resources {
        internal static Icon braritor {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("PriroVel.Properties.braritor.ico")); }
        }
    }
}
