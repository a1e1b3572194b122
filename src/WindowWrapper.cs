using System;
using System.Windows.Forms;

namespace SELRETOR.SFConverter
{
    /// <summary>
    /// Adapts a raw native window handle so it can be passed as the owner to Form.Show and
    /// Form.ShowDialog.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        private IntPtr _hwnd;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="handle">The 32bit pointer to the parent window handle.</param>
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }
        #region IWin32Window Members
        public IntPtr Handle
        {
            get
            {
                return _hwnd;
            }
        }
        #endregion
    }
}
