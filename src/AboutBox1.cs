using System;
using System.Windows.Forms;

namespace MSIAfterburnerRemoteServer
{
    /// <summary>
    /// The About dialog: the product's name and version, and an OK button that closes it.
    /// </summary>
    partial class AboutBox1 : Form
    {
        public AboutBox1()
        {
            InitializeComponent();
            this.Text = "About " + Application.ProductName;
            this.labelProductName.Text = Application.ProductName;
            this.labelVersion.Text = "Version " + Application.ProductVersion;
        }
    }
}
