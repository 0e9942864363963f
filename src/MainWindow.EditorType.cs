/*
 * Opens a frame editor from a type string split at its first colon.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace TelriRel
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public partial class MainWindow : Views.HbChromeWindow
    {
        private void OpenEditorFromType(string editType)
        {
            try
            {
                string type = editType.ToUpperInvariant();
                string argument = "";
                int separator = type.IndexOf(':');
                if (separator > 0)
                {
                    // The argument is taken from the original string, so it keeps its case. For
                    // example, "hosts:MyList" gives type "HOSTS" and argument "MyList".
                    argument = editType.Substring(separator + 1);
                    type = type.Substring(0, separator);
                }
                // An empty argument becomes null, so "HOSTS:" opens the same editor as "HOSTS".
                OpenEditorInFrame(type, argument.Length > 0 ? argument : null);
            }
            catch
            {
            }
        }
    }
}
