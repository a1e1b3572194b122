using System;
using System.Windows.Forms;

namespace SELRETOR.SFConverter
{
    /// <summary>
    /// Shown while a form is being converted; the caller shows it owned by its own window and
    /// closes it when the conversion ends.
    /// </summary>
    public partial class frmSplash : Form
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">A handle to the window of the calling application.</param>
        public frmSplash(IntPtr parent)
        {
            InitializeComponent();
        }
    }
}
