/*
 * Declares a delegate type matching the FormClosing event handler signature.
 */
using System.Windows.Forms;

namespace CefTools
{
    public delegate void FormClosingDelegate(object sender,FormClosingEventArgs e);
}
