/*
 * A dialog that asks for a host IP address and a port. OK has no DialogResult of its own;
 * btnOK_Click sets DialogResult.OK, which closes the form, only when both fields parse. After an
 * OK result, HostIPAddress and Port can therefore parse again without throwing.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace mineVan
{
    /// <summary>
    /// Asks for the host PC that the readers' data is forwarded to.
    /// </summary>
    public class FormConnectToHost : System.Windows.Forms.Form
    {
        public FormConnectToHost()
        {
            //This call is required by the Windows Form Designer.
            InitializeComponent();
        }

        private Label lblHost;
        private Label lblPort;
        private TextBox txtHost;
        private TextBox txtPort;
        private Button btnOK;
        private Button btnCancel;

        public IPAddress HostIPAddress
        {
            // Parses the text on every read, so reading it after Cancel, with text that does not
            // parse, throws FormatException.
            get { return IPAddress.Parse( txtHost.Text.Trim() ); }
        }

        public int Port
        {
            get { return int.Parse( txtPort.Text.Trim() ); }
        }

        // OK closes the dialog only with a host IP address and a port that Form9 can use.
        private void btnOK_Click( object sender, EventArgs e )
        {
            IPAddress ip;
            int port;
            // A host name instead of an IP address fails here. Any int is accepted as the port,
            // including "-1" or "70000".
            if ( IPAddress.TryParse( txtHost.Text.Trim(), out ip ) && int.TryParse( txtPort.Text.Trim(), out port ) ) {
                this.DialogResult = DialogResult.OK;
            } else {
                MessageBox.Show( "Please enter the host's IP address and port." );
            }
        }

        //Required by the Windows Form Designer
        private void InitializeComponent()
        {
            this.lblHost = new System.Windows.Forms.Label();
            this.lblPort = new System.Windows.Forms.Label();
            this.txtHost = new System.Windows.Forms.TextBox();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblHost
            // 
            this.lblHost.Location = new System.Drawing.Point(6, 9);
            this.lblHost.Name = "lblHost";
            this.lblHost.Size = new System.Drawing.Size(70, 16);
            this.lblHost.Text = "Host IP:";
            // 
            // txtHost
            // 
            this.txtHost.Location = new System.Drawing.Point(80, 6);
            this.txtHost.Name = "txtHost";
            this.txtHost.Size = new System.Drawing.Size(140, 20);
            this.txtHost.TabIndex = 0;
            // 
            // lblPort
            // 
            this.lblPort.Location = new System.Drawing.Point(6, 35);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(70, 16);
            this.lblPort.Text = "Port:";
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(80, 32);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(140, 20);
            this.txtPort.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(80, 60);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(68, 22);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(152, 60);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(68, 22);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            // 
            // FormConnectToHost
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(230, 90);
            this.Controls.Add(this.lblHost);
            this.Controls.Add(this.txtHost);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Name = "FormConnectToHost";
            this.Text = "Connect to Host";
            this.ResumeLayout(false);

        }
    }
}
