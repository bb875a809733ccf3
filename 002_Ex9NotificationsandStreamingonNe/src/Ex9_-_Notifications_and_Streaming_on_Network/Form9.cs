/*
 * Starts three TalvoZa servers, one for each data channel (notify, tag stream, IO stream), and
 * shows every message they raise as a colored row in a list. When Connect is checked, it also
 * forwards that data to a host through an AlienDataDirector. Readers are added to a tree either by
 * clsReaderMonitor network discovery or by the Add Reader dialog, and their connection details are
 * kept in mStoredStates, keyed by IP address. Checking a reader node connects to the reader,
 * copies its current settings into that stored state, and points its three stream addresses at the
 * local servers. Checking a channel child switches that channel's mode on the reader, and closing
 * the form writes the copied settings back to each reader that was connected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ixviLor;

namespace mineVan
{
    /// <summary>
    /// Single window holding all the state. Server, discovery and forwarding callbacks reach the
    /// controls only through BeginInvoke, and the two reader tables are shared under
    /// moCurrentReadersLock.
    /// </summary>
    public class Form9 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Each of the three servers listens on its own port. The index order used here (notify,
        /// tag stream, IO stream) is the same order used in mServers and in the lsvServers rows.
        /// </summary>
        private const int NOTIFY_PORT = 7797;
        private const int TAGSTREAM_PORT = 7798;
        private const int IOSTREAM_PORT = 7799;

        /// <summary>
        /// Form_Load colors the lsvServers rows with the same three colors written as literals, so
        /// a change here has to be repeated there to keep the row colors matching the message
        /// colors.
        /// </summary>
        private static readonly Color NOTIFICATION_COLOR = Color.Cyan;    // color when data is displayed
        private static readonly Color TAGSTREAM_COLOR = Color.Magenta;
        private static readonly Color IOSTREAM_COLOR = Color.Yellow;

        /// <summary>
        /// Guards the loop in chkConnect_CheckStateChanged that adds listening servers to
        /// mDataDirector and removes the others.
        /// </summary>
        private static readonly object moServersLock = new object();
        /// <summary>
        /// Guards mClients and mStoredStates. Several methods that take it call others that take it
        /// again; this works because C# lock is reentrant on the same thread.
        /// </summary>
        private static readonly object moCurrentReadersLock = new object();

        /// <summary>
        /// Parameterless delegate used to wrap UI work so that BeginInvoke runs it on the form's
        /// thread.
        /// </summary>
        delegate void showMsg();

        //Form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            // Disposes designer components only on an explicit dispose, not from the finalizer
            // path.
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        public Form9()
        {
            //This call is required by the Windows Form Designer.
            InitializeComponent();
        }

        private CheckBox chkConnect;
        private Button btnClear;
        private ListView lsvServers;
        private TreeView treeView1;
        private Label lblStatus;
        private ListView lsvMessages;
        private Label label4;
        private Button btnAddReader;
        /// <summary>
        /// Set first thing in Form_Closing. Once it is true, showEvent and mDiscoverer_ReaderAdded
        /// stop posting work to the closing form.
        /// </summary>
        private bool mbDisposing;

        //Required by the Windows Form Designer
        private void InitializeComponent()
        {
            this.chkConnect = new System.Windows.Forms.CheckBox();
            this.btnClear = new System.Windows.Forms.Button();
            this.lsvServers = new System.Windows.Forms.ListView();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lsvMessages = new System.Windows.Forms.ListView();
            this.label4 = new System.Windows.Forms.Label();
            this.btnAddReader = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // chkConnect
            // 
            this.chkConnect.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.chkConnect.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
            this.chkConnect.ForeColor = System.Drawing.SystemColors.Info;
            this.chkConnect.Location = new System.Drawing.Point(157, 0);
            this.chkConnect.Name = "chkConnect";
            this.chkConnect.Size = new System.Drawing.Size(61, 19);
            this.chkConnect.TabIndex = 13;
            this.chkConnect.Text = "Connect";
            this.chkConnect.CheckStateChanged += new System.EventHandler(this.chkConnect_CheckStateChanged);
            // 
            // btnClear
            // 
            this.btnClear.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClear.BackColor = System.Drawing.SystemColors.Control;
            this.btnClear.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.btnClear.Location = new System.Drawing.Point(180, 125);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(38, 17);
            this.btnClear.TabIndex = 1;
            this.btnClear.Text = "Clear";
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // lsvServers
            // 
            this.lsvServers.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lsvServers.BackColor = System.Drawing.SystemColors.WindowText;
            this.lsvServers.CheckBoxes = true;
            this.lsvServers.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
            this.lsvServers.FullRowSelect = true;
            this.lsvServers.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lsvServers.Location = new System.Drawing.Point(125, 22);
            this.lsvServers.Name = "lsvServers";
            this.lsvServers.Size = new System.Drawing.Size(100, 97);
            this.lsvServers.TabIndex = 29;
            this.lsvServers.View = System.Windows.Forms.View.Details;
            this.lsvServers.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lsvServers_ItemCheck);
            // 
            // treeView1
            // 
            this.treeView1.CheckBoxes = true;
            this.treeView1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
            this.treeView1.Location = new System.Drawing.Point(6, 43);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new System.Drawing.Size(113, 76);
            this.treeView1.TabIndex = 67;
            this.treeView1.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterCheck);
            // 
            // lblStatus
            // 
            this.lblStatus.Font = new System.Drawing.Font("Tahoma", 16F, System.Drawing.FontStyle.Bold);
            this.lblStatus.ForeColor = System.Drawing.Color.LightSlateGray;
            this.lblStatus.Location = new System.Drawing.Point(125, -3);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(30, 27);
            this.lblStatus.Tag = "•";
            this.lblStatus.Text = "•";
            // 
            // lsvMessages
            // 
            this.lsvMessages.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lsvMessages.BackColor = System.Drawing.SystemColors.WindowText;
            this.lsvMessages.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
            this.lsvMessages.FullRowSelect = true;
            this.lsvMessages.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lsvMessages.Location = new System.Drawing.Point(3, 125);
            this.lsvMessages.Name = "lsvMessages";
            this.lsvMessages.Size = new System.Drawing.Size(222, 75);
            this.lsvMessages.TabIndex = 29;
            this.lsvMessages.View = System.Windows.Forms.View.Details;
            // 
            // label4
            // 
            this.label4.BackColor = System.Drawing.Color.Black;
            this.label4.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Bold);
            this.label4.ForeColor = System.Drawing.SystemColors.Info;
            this.label4.Location = new System.Drawing.Point(3, 5);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(128, 14);
            this.label4.Text = "Data Redirection Status:";
            // 
            // btnAddReader
            // 
            this.btnAddReader.BackColor = System.Drawing.SystemColors.Control;
            this.btnAddReader.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.btnAddReader.Location = new System.Drawing.Point(6, 21);
            this.btnAddReader.Name = "btnAddReader";
            this.btnAddReader.Size = new System.Drawing.Size(113, 17);
            this.btnAddReader.TabIndex = 1;
            this.btnAddReader.Text = "Add Reader";
            this.btnAddReader.Click += new System.EventHandler(this.btnAddReader_Click);
            // 
            // Form9
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(230, 200);
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.btnAddReader);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.lsvServers);
            this.Controls.Add(this.chkConnect);
            this.Controls.Add(this.lsvMessages);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.label4);
            this.Name = "Form9";
            this.Text = "Reader -> PPC -> Host PC";
            this.Load += new System.EventHandler(this.Form_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Form_Closing);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Index 0 is the notify server, 1 the tag-stream server and 2 the IO-stream server.
        /// lsvServers_ItemCheck uses the list row index directly as the index into this array, so
        /// the two orders must stay equal.
        /// </summary>
        private TalvoZa[] mServers = new TalvoZa[3];
        /// <summary>
        /// Maps a reader's IP address to its connected clsReader. An entry is added only by
        /// saveReaderState after a successful connect and settings read.
        /// </summary>
        private Hashtable mClients = new Hashtable();
        /// <summary>
        /// Maps a reader's IP address to its MyStoredReaderState, which holds the login details and
        /// the settings to restore on close.
        /// </summary>
        private Hashtable mStoredStates = new Hashtable();
        /// <summary>
        /// Incremented once for each new tree node in addNewReader.
        /// </summary>
        private int miReadersCount;
        private clsReaderMonitor mDiscoverer;
        private AlienDataDirector mDataDirector;
        private FormConnectToHost frmConnectToHost;

        #region Event Handlers

        /// <summary>
        /// Builds the three servers, lists them as checked rows, wires their message events, starts
        /// them, and then starts network reader discovery.
        /// </summary>
        private void Form_Load(object sender, EventArgs e)
        {
            // Sets the WelbeBex path under the user's application-data folder before its first
            // WriteLine call.
            WelbeBex.Path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\AlienSDK\";
            WelbeBex.WriteLine(true, "In Form_Load().");

            mServers[0] = new TalvoZa( NOTIFY_PORT );
            mServers[1] = new TalvoZa( TAGSTREAM_PORT );
            mServers[2] = new TalvoZa( IOSTREAM_PORT );
            // The three rows are added in server-index order, and each row starts checked to match
            // a server that is started below.
            try {
                ListViewItem lvi = new ListViewItem( "Notify Server" );
                lvi.Checked = true;
                lvi.ForeColor = Color.Cyan;
                lsvServers.Items.Add( lvi );
                lvi = new ListViewItem( "TagStream Server" );
                lvi.Checked = true;
                lvi.ForeColor = Color.Magenta;
                lsvServers.Items.Add( lvi );
                lvi = new ListViewItem( "IOStream Server" );
                lvi.Checked = true;
                lvi.ForeColor = Color.Yellow;
                lsvServers.Items.Add( lvi );
            } catch ( Exception exc ) {
                MessageBox.Show( exc.Message );
            }
            // attach our event handlers to our server objects
            mClients = new Hashtable();
            // Handlers are attached before StartListening, so a message arriving right after the
            // server starts already has a handler. The IsListening check avoids starting a server
            // twice.
            for ( int i = 0; i < 3; ++i ) {
                addServerEvents( i );
                if ( !mServers[i].IsListening ) { mServers[i].StartListening(); }
            }

            ColumnHeader chd = new ColumnHeader();
            chd.Text = "Alien Servers";
            lsvServers.Columns.Add( chd );
            // One wide column so that long messages are not truncated in Details view.
            lsvMessages.Columns.Add( new ColumnHeader() { Width = 800 } );

            mDiscoverer = new clsReaderMonitor();
            mDiscoverer.ReaderAdded += new clsReaderMonitor.ReaderAddedEventHandler( mDiscoverer_ReaderAdded );
            // Only network-discovered readers raise ReaderAdded; serial-port detection is turned
            // off.
            mDiscoverer.NetworkMonitoring = true;  // enable network reader detection
            mDiscoverer.ComPortsMonitoring = false;  // disable serial port reader detection
            mDiscoverer.StartListening();
        }

        /// <summary>
        /// Restores the settings copied from each connected reader and releases it. Readers that
        /// were never checked are not in mClients and are left alone.
        /// </summary>
        private void Form_Closing( object sender, System.ComponentModel.CancelEventArgs e )
        {
            // Setting this first stops new UI posts while readers are being restored.
            mbDisposing = true;

            // for each reader
            lock ( moCurrentReadersLock ) {

                foreach ( object key in mStoredStates.Keys ) {
                    string readerKey = key as string;
                    // Only readers that saveReaderState managed to connect appear in mClients, so
                    // only they have copied settings worth writing back.
                    if ( mClients.ContainsKey( readerKey ) ) {
                        try {
                            MyStoredReaderState sr = mStoredStates[readerKey] as MyStoredReaderState;
                            clsReader reader = mClients[readerKey] as clsReader;
                            // Logs in again with the stored port and credentials if the link
                            // dropped, because restoring needs a live connection.
                            if ( !reader.IsConnected ) {
                                reader.ConnectAndLogin( readerKey, sr.commandPort, sr.userName, sr.password );
                            }
                            restoreReaderState( sr, ref reader );
                            // Any exception is swallowed so that one unreachable reader does not
                            // stop the rest from being restored and disposed.
                            reader.Dispose();
                        } catch {
                            //ignore
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attaches the handler for server idx; each handler tags its messages with its channel's
        /// color. An index outside 0 to 2 matches no case and attaches nothing.
        /// </summary>
        private void addServerEvents( int idx )
        {
            switch ( idx ) {
                case 0:
                    mServers[idx].ServerMessageReceived += new TalvoZa.ServerMessageReceivedEventHandler( notification_MessageReceived );
                    break;
                case 1:
                    mServers[idx].ServerMessageReceived += new TalvoZa.ServerMessageReceivedEventHandler( tagstream_MessageReceived );
                    break;
                case 2:
                    mServers[idx].ServerMessageReceived += new TalvoZa.ServerMessageReceivedEventHandler( iostream_MessageReceived );
                    break;
            }
        }

        /// <summary>
        /// Shared path from every background callback to the UI. Non-null text becomes a new row in
        /// lsvMessages; null text recolors the status dot instead, which is how the forwarding OK
        /// and FAILED events show up.
        /// </summary>
        private void showEvent( string text, Color color )
        {
            if ( mbDisposing ) {
                return;
            }
            lock ( this ) {
                // The lambda captures text and color. BeginInvoke queues it on the form's thread
                // without waiting, so the caller's thread never blocks on the UI.
                showMsg msgDelegate = delegate()
                {
                    if ( text != null ) {
                        addText( text, color );
                    } else {
                        lblStatus.ForeColor = color;
                    }

                };
                BeginInvoke( msgDelegate );
            }
        }

        /// <summary>
        /// Called by clsReaderMonitor for each reader it finds. Null data is ignored, and the work
        /// is posted to the UI thread because it changes treeView1.
        /// </summary>
        private void mDiscoverer_ReaderAdded( IReaderInfo data )
        {
            if ( mbDisposing || data == null ) {
                return;
            }
            lock ( this ) {
                showMsg msgDelegate = delegate()
                {
                    // A reader found again by discovery keeps its existing stored state, including
                    // any credentials typed in Add Reader. Discovered readers get no user name or
                    // password here, so connect later fills in its defaults.
                    if ( mStoredStates.ContainsKey( data.IPAddress ) ) return;  // already have this reader
                    MyStoredReaderState rs = new MyStoredReaderState();
                    rs.readerAddress = data.IPAddress;
                    rs.commandPort = data.TelnetPort;
                    rs.readerName = data.Name;
                    lock ( moCurrentReadersLock ) {
                        // Checked again under the lock in case btnAddReader_Click stored the same
                        // address between the first check and here.
                        if ( !mStoredStates.ContainsKey( data.IPAddress ) ) {
                            mStoredStates.Add( data.IPAddress, rs );
                        }
                        addNewReader( rs );
                    }
                };
                BeginInvoke( msgDelegate );
            }
        }

        /// <summary>
        /// Adds one tree node for the reader unless a node with the same address text already
        /// exists, so a reader added twice appears once.
        /// </summary>
        private void addNewReader( MyStoredReaderState rs )
        {
            // add the new reader with the stored state
            bool readerExists = false;
            foreach ( TreeNode child in treeView1.Nodes ) {
                if ( child.Text == rs.readerAddress ) {
                    readerExists = true;
                    break;
                }
            }
            if ( !readerExists ) {
                TreeNode reader = new TreeNode( rs.readerAddress );
                // Only reader nodes carry a Tag. treeView1_AfterCheck relies on this: a Tag means
                // a reader node, and no Tag means a channel child whose parent holds the address.
                reader.Tag = rs.readerAddress;    // for easy lookup when checking tv items
                // The child texts are joined with "Mode" in treeView1_AfterCheck to form the
                // command, so renaming them changes the command sent, for example "Notify" becomes
                // "Set NotifyMode = On".
                TreeNode[] servers = new TreeNode[3] { new TreeNode( "Notify" ), new TreeNode( "TagStream" ), new TreeNode( "IOStream" ) };
                reader.Nodes.Add( servers[0] );
                reader.Nodes.Add( servers[1] );
                reader.Nodes.Add( servers[2] );
                ++miReadersCount;
                treeView1.Nodes.Add( reader );
            }
        }

        private void addText( String text, Color color )
        {
            // Strips NUL characters and every CR-LF pair, so each message shows as a single row.
            ListViewItem list = new ListViewItem( text.Replace( "\0", "" ).Replace( "\r\n", "" ) );
            list.ForeColor = color;
            lsvMessages.Items.Add( list );
            lsvMessages.Refresh();
        }

        private void notification_MessageReceived( string msg )
        {
            // Inserts a CR-LF just after the first space, for example "ab cd" becomes "ab \r\ncd".
            // With no space, IndexOf gives -1, so the break goes at index 0. addText then removes
            // all CR-LF pairs again before display.
            showEvent( msg.Insert( msg.IndexOf( ' ' ) + 1, "\r\n" ), NOTIFICATION_COLOR );          
        }

        private void tagstream_MessageReceived( string msg )
        {
            showEvent( msg.Insert( msg.IndexOf( ' ' ) + 1, "\r\n" ), TAGSTREAM_COLOR );
        }

        private void iostream_MessageReceived( string msg )
        {
            showEvent( msg.Insert( msg.IndexOf( ' ' ) + 1, "\r\n" ), IOSTREAM_COLOR );
        }

        /// <summary>
        /// Checking asks for a host and port, then creates or reuses the data director, connects
        /// it, and brings its server list in line with the servers that are listening. Unchecking
        /// disconnects it and greys the status dot.
        /// </summary>
        private void chkConnect_CheckStateChanged( object sender, EventArgs e )
        {
            if ( chkConnect.Checked ) {
                if ( frmConnectToHost == null ) {
                    frmConnectToHost = new FormConnectToHost();
                }
                if ( frmConnectToHost.ShowDialog() != DialogResult.OK ) {
                    // Unchecking here raises this handler again on the unchecked branch, which
                    // disconnects any existing director and resets the status color.
                    chkConnect.Checked = false;
                    return;
                }

                System.Net.IPAddress hostIP = frmConnectToHost.HostIPAddress;
                int port = frmConnectToHost.Port;

                // The director is created only once, with the host and port from the first dialog
                // that returned OK. Later dialogs reuse that object and its settings.
                if ( mDataDirector == null ) {
                    mDataDirector = new AlienDataDirector( port, hostIP, true );
                    mDataDirector.MessageForwardedOK += new AlienDataDirector.HostNotificationHandler( mDataDirector_MessageForwardedOK );
                    mDataDirector.MessageForwardFAILED += new AlienDataDirector.HostNotificationHandler( mDataDirector_MessageForwardFAILED );
                }
                if ( !mDataDirector.IsConnectedToHost ) {
                    mDataDirector.ConnectToHost();
                }

                // once you have invoked ConnectToHost()...
                try {
                    // Servers are matched by NotificationHost. Each listening server is added
                    // once, and any server that has been stopped since the last connect is
                    // removed.
                    lock ( moServersLock ) {
                        for ( int i = 0; i < 3; ++i ) {
                            string svrAddress = mServers[i].NotificationHost;
                            if ( mServers[i].IsListening ) {
                                if ( !mDataDirector.Contains( svrAddress ) ) {
                                    mDataDirector.AddServer( mServers[i] );			       // add servers to the list of available server exchanges
                                }
                            } else {
                                if ( mDataDirector.Contains( svrAddress ) ) {
                                    mDataDirector.RemoveServer( svrAddress );
                                }
                            }
                        }
                    }
                } catch ( Exception ex ) {
                    MessageBox.Show( "Exception in chkConnect_CheckStateChanged(): " + ex.Message );
                    // Unchecking here re-enters the handler on the unchecked branch, which
                    // disconnects the director.
                    chkConnect.Checked = false;
                }
            } else {
                if ( mDataDirector != null ) {
                    mDataDirector.Disconnect();
                }
                lock ( this ) {
                    lblStatus.ForeColor = Color.LightSlateGray;
                }
            }
        }

        /// <summary>
        /// Fired when the director forwards a message to the host; it turns the status dot green
        /// through the null-text path of showEvent.
        /// </summary>
        private void mDataDirector_MessageForwardedOK( DateTime dataTime )
        {
            WelbeBex.WriteLine( true, "MessageForwardedOK Event" );
            showEvent( null, Color.Green );
        }

        /// <summary>
        /// Fired when a forward fails; it turns the status dot red in the same way.
        /// </summary>
        private void mDataDirector_MessageForwardFAILED( DateTime dataTime )
        {
            WelbeBex.WriteLine( true, "MessageForwardedFAILED Event" );
            showEvent( null, Color.Red );
        }

        /// <summary>
        /// Stores a manually entered reader under its trimmed address and adds its tree node.
        /// Nothing connects until the node is checked.
        /// </summary>
        private void btnAddReader_Click( object sender, EventArgs e )
        {
            FormAddReader addReader = new FormAddReader();
            if ( addReader.ShowDialog() != DialogResult.OK ) {
                return;
            }

            string ipAddress = addReader.txtAddress.Text.Trim();
            string sPort = addReader.txtPort.Text;
            string username = addReader.txtUsername.Text;
            string pwd = addReader.txtPassword.Text;
            MyStoredReaderState rs = new MyStoredReaderState();
            rs.readerAddress = ipAddress;
            try {
                // A port that int.Parse cannot read throws before the lock is taken, so nothing is
                // stored and the error is shown.
                rs.commandPort = int.Parse( sPort );
                rs.userName = username;
                rs.password = pwd;

                lock ( moCurrentReadersLock ) {
                    if ( !mStoredStates.ContainsKey( ipAddress ) ) {
                        mStoredStates.Add( ipAddress, rs );
                    } else {
                        // Unlike discovery, a manual add replaces any existing stored state for
                        // that address, so newly typed credentials take effect on the next
                        // connect.
                        mStoredStates[ipAddress] = rs;
                    }
                    addNewReader( rs );
                }

            } catch ( Exception ex ) {
                MessageBox.Show( ex.Message );
            }
        }

        private void btnClear_Click( object sender, EventArgs e )
        {
            lsvMessages.Items.Clear();
        }

        /// <summary>
        /// Fills in default credentials when none are stored and logs in. Because the defaults are
        /// written into the stored state, later reconnects and the restore on close reuse them.
        /// </summary>
        private void connect( MyStoredReaderState myReaderState, ref clsReader reader )
        {
            if ( myReaderState.userName == null ) { myReaderState.userName = "alien"; };
            if ( myReaderState.password == null ) { myReaderState.password = "password"; };
            // connect to that reader
            lock ( moCurrentReadersLock ) {
                reader.ConnectAndLogin( myReaderState.readerAddress, myReaderState.commandPort,
                    myReaderState.userName, myReaderState.password );
            }
        }

        /// <summary>
        /// Runs only for a reader not yet in mClients. It connects, copies each current setting
        /// into the stored state, and on success registers the reader in mClients. Any failure
        /// leaves the reader out of mClients and disposes it if it had connected.
        /// </summary>
        private void saveReaderState( MyStoredReaderState myReaderState )
        {
            string address = myReaderState.readerAddress;
            clsReader reader = null;

            // for each reader
            lock ( moCurrentReadersLock ) {
                try {
                    if ( !mClients.ContainsKey( address ) ) {
                        reader = new clsReader();
                        connect( myReaderState, ref reader );
                        // An exception here goes to the outer catch, so a reader that could not
                        // log in never reaches mClients.
                        if ( !reader.IsConnected ) { throw new Exception( "Can't connect to the reader." ); }

                        string str = null;
                        // Each setting is read in its own try block, so one unreadable setting
                        // does not stop the others. A field is filled only when the read returns
                        // text without "Error"; otherwise it stays null and restoreReaderState
                        // skips it.
                        try { str = reader.TagStreamAddress; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.tagStreamAddress = str;
                            // str is reset only after it is accepted. A value left over from a
                            // failed read already contains "Error", so it is rejected again if the
                            // next read throws.
                            str = null;
                        }

                        try { str = reader.TagStreamMode; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.tagStreamMode = str;
                            str = null;
                        }

                        try { str = reader.IOStreamAddress; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.ioStreamAddress = str;
                            str = null;
                        }

                        try { str = reader.IOStreamMode; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.ioStreamMode = str;
                            str = null;
                        }

                        try { str = reader.NotifyAddress; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.notifyAddress = str;
                            str = null;
                        }

                        try { str = reader.NotifyMode; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.notifyMode = str;
                            str = null;
                        }

                        try { str = reader.NotifyTime; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.notifyTime = str;
                            str = null;
                        }

                        try { str = reader.NotifyFormat; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.notifyFormat = str;
                            str = null;
                        }

                        try { str = reader.TagStreamFormat; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.tagStreamFormat = str;
                            str = null;
                        }

                        try { str = reader.IOStreamFormat; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.ioStreamFormat = str;
                            str = null;
                        }

                        try { str = reader.TagListMillis; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.tagListMillis = str;
                            str = null;
                        }

                        try { str = reader.AutoWaitOutput; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.autoWaitOutput = str;
                            str = null;
                        }

                        try { str = reader.AutoWorkOutput; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.autoWorkOutput = str;
                            str = null;
                        }

                        try { str = reader.AutoTrueOutput; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.autoTrueOutput = str;
                            str = null;
                        }

                        try { str = reader.AutoFalseOutput; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.autoFalseOutput = str;
                            str = null;
                        }

                        try { str = reader.IOStreamKeepAliveTime; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.ioStreamKeepAliveTime = str;
                            str = null;
                        }

                        try { str = reader.TagStreamKeepAliveTime; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.tagStreamKeepAliveTime = str;
                            str = null;
                        }

                        try { str = reader.AutoMode; }
                        catch { }
                        if ( str != null && str.IndexOf( "Error" ) == -1 ) {
                            myReaderState.autoMode = str;
                            str = null;
                        }

                        // Reached only when connect and every read have run, which makes
                        // membership in mClients the mark that a reader is connected and has saved
                        // settings.
                        mClients.Add( address, reader );
                    }
                } catch ( Exception ) {
                    if ( mClients.ContainsKey( address ) ) {
                        mClients.Remove( address );
                    }
                    if ( reader != null && reader.IsConnected ) {
                        reader.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the copied settings back with AutoMode switched off first and the saved AutoMode
        /// applied last. Null fields, meaning unread, are skipped, and every write ignores its own
        /// failure.
        /// </summary>
        private void restoreReaderState( MyStoredReaderState rs, ref clsReader reader )
        {
            try { reader.AutoMode = "Off"; }
            catch { }
            if ( rs.notifyMode != null ) {
                try { reader.NotifyMode = rs.notifyMode; }
                catch { }
            }
            if ( rs.tagStreamMode != null ) {
                try { reader.TagStreamMode = rs.tagStreamMode; }
                catch { }

            }
            if ( rs.ioStreamMode != null ) {
                try { reader.IOStreamMode = rs.ioStreamMode; }
                catch { }
            }
            if ( rs.notifyTime != null ) {
                try { reader.NotifyTime = rs.notifyTime; }
                catch { }
            }
            if ( rs.notifyAddress != null ) {
                try { reader.NotifyAddress = rs.notifyAddress; }
                catch { }
            }
            if ( rs.tagStreamAddress != null ) {
                try { reader.TagStreamAddress = rs.tagStreamAddress; }
                catch { }
            }
            if ( rs.ioStreamAddress != null ) {
                try { reader.IOStreamAddress = rs.ioStreamAddress; }
                catch { }
            }
            if ( rs.notifyFormat != null ) {
                try { reader.NotifyFormat = rs.notifyFormat; }
                catch { }
            }
            if ( rs.tagStreamFormat != null ) {
                try { reader.TagStreamFormat = rs.tagStreamFormat; }
                catch { }
            }
            if ( rs.ioStreamFormat != null ) {
                try { reader.IOStreamFormat = rs.ioStreamFormat; }
                catch { }
            }
            if ( rs.tagListMillis != null ) {
                try { reader.TagListMillis = rs.tagListMillis; }
                catch { }
            }
            if ( rs.autoWaitOutput != null ) {
                try { reader.AutoWaitOutput = rs.autoWaitOutput; }
                catch { }
            }
            if ( rs.autoWorkOutput != null ) {
                try { reader.AutoWorkOutput = rs.autoWorkOutput; }
                catch { }
            }
            if ( rs.autoTrueOutput != null ) {
                try { reader.AutoTrueOutput = rs.autoTrueOutput; }
                catch { }
            }
            if ( rs.autoFalseOutput != null ) {
                try { reader.AutoFalseOutput = rs.autoFalseOutput; }
                catch { }
            }
            if ( rs.ioStreamKeepAliveTime != null ) {
                try { reader.IOStreamKeepAliveTime = rs.ioStreamKeepAliveTime; }
                catch { }
            }
            if ( rs.tagStreamKeepAliveTime != null ) {
                try { reader.TagStreamKeepAliveTime = rs.tagStreamKeepAliveTime; }
                catch { }
            }
            if ( rs.autoMode != null ) {
                try { reader.AutoMode = rs.autoMode; }
                catch { }
            }
        }

        /// <summary>
        /// e.Index is the row being changed, which is also the index into mServers. Starting or
        /// stopping a server here does not update mDataDirector; that happens the next time Connect
        /// is checked.
        /// </summary>
        private void lsvServers_ItemCheck( object sender, ItemCheckEventArgs e )
        {
            Cursor.Current = Cursors.WaitCursor;
            if ( e.NewValue == CheckState.Checked ) {
                mServers[e.Index].StartListening();
            } else {
                mServers[e.Index].StopListening();
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Handles two kinds of node. A reader node (one with a Tag) sets up the reader on the
        /// first check. A channel child switches its mode on the reader.
        /// </summary>
        private void treeView1_AfterCheck( object sender, TreeViewEventArgs e )
        {
            string readerAddress = e.Node.Tag as string;
            if ( readerAddress != null && readerAddress != "" ) {
                if ( e.Node.Checked ) {
                    lock ( moCurrentReadersLock ) {
                        if ( !mClients.ContainsKey( readerAddress ) ) {
                            // Connects and copies the reader's settings. After this the address is
                            // in mClients only if that succeeded, which the null check below
                            // tests.
                            saveReaderState( mStoredStates[readerAddress] as MyStoredReaderState );
                            clsReader reader = null;
                            reader = mClients[readerAddress] as clsReader;
                            if ( reader == null || !reader.IsConnected ) {
                                MessageBox.Show( "Can't connect to the reader." );
                                // Removing the node lets the user add or discover the reader again
                                // to retry.
                                treeView1.Nodes.Remove( e.Node );
                            } else {
                                Cursor.Current = Cursors.WaitCursor;

                                // Change some reader settings...
                                // start notify to our designated address
                                try { reader.NotifyAddress = mServers[0].NotificationHost; }
                                catch { }
                                // start TagStreaming to our designated address
                                try { reader.TagStreamAddress = mServers[1].NotificationHost; }
                                catch { }
                                // start IOStreaming to our designated address
                                try { reader.IOStreamAddress = mServers[2].NotificationHost; }
                                catch { }
                                // We need some timing information to do a read/notify
                                try { reader.TagListMillis = "On"; }
                                catch { }
                                // Places the notify message into AutoMode.
                                try { reader.AutoMode = "On"; }
                                catch { }
                                // This command does not need sent for Notify, but does for TagStream
                                try { reader.NotifyTime = "5"; }
                                catch { }
                                // This specifies that the Notify message will be in TEXT
                                try { reader.NotifyFormat = "Text"; }
                                catch { }
                                // This could be used to include a header of ReaderName, Time, SeqNum
                                try { reader.NotifyHeader = "Off"; }
                                catch { }
                                // This specifies that the TagStream message will be in TERSE format
                                try { reader.TagStreamFormat = "Terse"; }
                                catch { }
                                // This specifies that the IOStream message will be in TEXT format
                                try { reader.IOStreamFormat = "Text"; }
                                catch { }
                                // Test the TCP/IP Connection every 30 seconds
                                try { reader.IOStreamKeepAliveTime = "30"; }
                                catch { }
                                // Test the TCP/IP Connection every 30 seconds
                                try { reader.TagStreamKeepAliveTime = "30"; }
                                catch { }
                                // Keep these settings off for continuous read/notify
                                try { reader.AutoWaitOutput = "-1"; }
                                catch { }
                                // Like the other output settings here, a failure to set it is
                                // ignored so the remaining settings still get applied.
                                try { reader.AutoWorkOutput = "-1"; }
                                catch { }
                                // Keep these settings off for continuous read/notify
                                try { reader.AutoTrueOutput = "-1"; }
                                catch { }
                                try { reader.AutoFalseOutput = "-1"; }
                                catch { }

                                Cursor.Current = Cursors.Default;
                            }
                            // Shows the three channel children so their modes can be toggled.
                            e.Node.Expand();
                        }
                    }
                } else {
                    // A reader node cannot be unchecked. Re-checking raises this handler again,
                    // and because the address is already in mClients that pass does nothing.
                    e.Node.Checked = true;
                }

            } else {
                // Channel children have no Tag, so the reader's address is taken from the parent
                // node.
                readerAddress = e.Node.Parent.Tag as string;
                lock ( moCurrentReadersLock ) {
                    // Checking the parent raises this handler for the parent, which runs the
                    // first-time reader setup before this code continues.
                    if ( !mClients.ContainsKey( readerAddress ) ) {
                        // reader was not created successfully
                        e.Node.Parent.Checked = true;
                    }
                    clsReader reader = mClients[readerAddress] as clsReader;
                    // A reader whose link dropped is logged in again with its stored state. If
                    // that fails, the whole reader node is removed.
                    if ( reader != null && !reader.IsConnected ) {
                        connect( mStoredStates[readerAddress] as MyStoredReaderState, ref reader );
                        if ( !reader.IsConnected ) {
                            MessageBox.Show( "Can't connect to the reader." );
                            treeView1.Nodes.Remove( e.Node.Parent );
                            return;
                        }
                    }
                    string cmd = e.Node.Text + "Mode";
                    //turn on and off the correct Mode with current node
                    string request = "Set " + cmd + " = " + ( e.Node.Checked ? "On" : "Off" );
                    try {
                        reader.SendReceive( request, false );
                    } catch ( Exception exc ) {
                        // Only a failed switch-on is undone by unchecking the child. That raises
                        // this handler again, which sends the Off command; a failed switch-off is
                        // left as it is.
                        if ( e.Node.Checked ) {
                            MessageBox.Show( exc.Message );
                            e.Node.Checked = false;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Per-reader record: login details plus the reader settings copied by saveReaderState. A
        /// null setting means it was not read and will not be restored.
        /// </summary>
        class MyStoredReaderState
        {
            /// <summary>
            /// Default command port for readers added without one. Discovery overwrites it with the
            /// reported TelnetPort, and Add Reader with the parsed port.
            /// </summary>
            internal int commandPort = 23;
            internal string userName;
            internal string password;
            internal string readerAddress;
            internal string readerName;
            internal string notifyAddress;
            internal string notifyMode;
            internal string notifyTime;
            internal string tagStreamMode;
            internal string ioStreamMode;
            internal string tagStreamAddress;
            internal string ioStreamAddress;
            internal string autoMode;

            internal string notifyFormat;
            internal string tagStreamFormat;
            internal string ioStreamFormat;
            internal string tagListMillis;
            internal string autoWaitOutput;
            internal string autoWorkOutput;
            internal string autoTrueOutput;
            internal string autoFalseOutput;
            internal string ioStreamKeepAliveTime;
            internal string tagStreamKeepAliveTime;
        };
    }
}
