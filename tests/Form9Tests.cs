/*
 * Runs the real Form9 window in tests, with a StandIn reader sending heartbeats to it. The Program
 * fixture starts Form9 on its own background STA thread with a message loop. It then starts the
 * reader and shares both with every test. Tests read the form's private fields by reflection and
 * route control access onto the UI thread with Invoke. ByName orders the tests P01 to P10, and
 * they share one fixture, so each test builds on the state the earlier ones leave behind. P02
 * needs the node a heartbeat adds, P04 takes that reader, P05 to P09 use it, and P10 closes the
 * form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ixviLor;
using mineVan;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests
{
    // Runs the tests of a class in the order of their names.
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // The names are zero-padded, so "P10" sorts after "P09". Without the padding, "P10"
            // would sort before "P2".
            return testCases.OrderBy(t => t.TestMethod.Method.Name);
        }
    }

    // The program Ex9 (P1-P10): the real Form9 on its own UI thread, with the reader stand-in
    // sending heartbeats to it. Form9's servers use the fixed ports 7797-7799 and 3988.
    [TestCaseOrderer("Tests.ByName", "Tests")]
    public class Form9Tests : IClassFixture<Form9Tests.Program>
    {
        public sealed class Program : IDisposable
        {
            /// <summary>
            /// Form is assigned on the UI thread and read from the test thread; it stays null until
            /// the thread body runs.
            /// </summary>
            internal Form9 Form;
            internal StandIn Reader;
            private readonly Thread mUi;

            public Program()
            {
                // The form is created inside the thread so that its handle and message loop belong
                // to that thread, which Invoke then targets.
                mUi = new Thread(() =>
                {
                    Form = new Form9();
                    Application.Run(Form);
                });
                // Windows Forms controls and modal dialogs expect a single-threaded apartment.
                mUi.SetApartmentState(ApartmentState.STA);
                // A background thread does not keep the test process alive if the message loop is
                // still running.
                mUi.IsBackground = true;
                mUi.Start();
                // Invoke needs a created handle, so the wait checks that before reading Visible on
                // the UI thread.
                StandIn.WaitUntil(() => Form != null && Form.IsHandleCreated && On(() => Form.Visible));
                // The reader's tag E2001111 on antenna 0, its inputs and its name Dock9 are what
                // P06, P08 and P09 look for in the output.
                Reader = new StandIn("--heartbeat 127.0.0.1:3988 --tags E2001111:0 --inputs 0,1 --name Dock9");
            }

            internal T On<T>(Func<T> f)
            {
                // Invoke blocks the test thread until f has run on the UI thread, then the boxed
                // result is cast back to T.
                return (T)Form.Invoke(f);
            }

            internal T Field<T>(string name)
            {
                // GetField returns null for an unknown name, so a misspelt field name throws here
                // instead of returning a default.
                return (T)typeof(Form9).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            }

            // What the reader stand-in has now for a setting, asked on a connection of the test's own.
            internal string Get(string setting)
            {
                // Each query opens a fresh connection and disposes it. This leaves the form's own
                // connection to the reader untouched.
                clsReader reader = Reader.Connect();
                try { return reader.SendReceive("Get " + setting, false); }
                finally { reader.Dispose(); }
            }

            // Opens a modal dialog with a click, then does what the user does in it.
            internal void InDialog<TForm>(Action click, Action<TForm> fill) where TForm : Form
            {
                // BeginInvoke is needed because the click opens a modal dialog, and Invoke would
                // not return until that dialog closed.
                Form.BeginInvoke(click);
                TForm dialog = null;
                // The assignment inside the predicate keeps the dialog that was found, so it is
                // available once the wait ends.
                StandIn.WaitUntil(() => (dialog = On(() => Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible))) != null);
                Form.Invoke((Action)(() => fill(dialog)));
            }

            public void Dispose()
            {
                try
                {
                    // P10 closes the form itself, and a closed main form is disposed, so Close is
                    // only sent while the form is still open.
                    if (mUi.IsAlive && !Form.IsDisposed)
                    {
                        Form.Invoke((Action)Form.Close);
                    }
                }
                finally
                {
                    // The reader is disposed even if closing the form throws.
                    Reader.Dispose();
                }
            }
        }

        private readonly Program mApp;

        public Form9Tests(Program app)
        {
            mApp = app;
        }

        TreeView Tree { get { return mApp.Field<TreeView>("treeView1"); } }
        ListView Messages { get { return mApp.Field<ListView>("lsvMessages"); } }

        /// <summary>
        /// The field is looked up on the dialog's runtime type and must be a private TextBox.
        /// </summary>
        static void Set(object dialog, string field, string text)
        {
            ((TextBox)dialog.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).Text = text;
        }

        static void ClickOK(Form dialog)
        {
            ((Button)dialog.AcceptButton).PerformClick();
        }

        bool Shows(Color color, string text)
        {
            // The match needs the exact ForeColor and only a substring of the text, because
            // messages carry varying parts such as times.
            return mApp.On(() => Messages.Items.Cast<ListViewItem>().Any(i => i.ForeColor == color && i.Text.Contains(text)));
        }

        [Fact]
        public void P01_StartOpensTheWindowAndTheServersListen()
        {
            Assert.Equal("Reader -> PPC -> Host PC", mApp.On(() => mApp.Form.Text));
            TalvoZa[] servers = mApp.Field<TalvoZa[]>("mServers");
            Assert.Equal(new[] { 7797, 7798, 7799 }, servers.Select(s => s.Port).ToArray());
            Assert.All(servers, s => Assert.True(s.IsListening));
            Assert.True(mApp.Field<clsReaderMonitor>("mDiscoverer").IsListening);
            // All three server rows start checked, matching the three listening servers above.
            Assert.Equal(3, mApp.On(() => mApp.Field<ListView>("lsvServers").CheckedItems.Count));
        }

        [Fact]
        public void P02_AHeartbeatAddsTheReader()
        {
            // The tree is empty until the first heartbeat on port 3988 arrives, so the test waits
            // rather than asserting at once.
            StandIn.WaitUntil(() => mApp.On(() => Tree.Nodes.Count) == 1);
            Assert.Equal("127.0.0.1", mApp.On(() => Tree.Nodes[0].Text));
            Assert.Equal(new[] { "Notify", "TagStream", "IOStream" }, mApp.On(() => Tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
        }

        [Fact]
        public void P03_AddReaderWithABadPortShowsAMessageAndAddsNothing()
        {
            mApp.InDialog<FormAddReader>(() => mApp.Field<Button>("btnAddReader").PerformClick(), dialog =>
            {
                Set(dialog, "txtAddress", "127.0.0.2");
                // "23x" is not a number, so the dialog's input is rejected.
                Set(dialog, "txtPort", "23x");
                ClickOK(dialog);
            });
            Form message = null;
            // The error message is found by a type name containing "MessageBox" and closed, which
            // lets the test go on.
            StandIn.WaitUntil(() => (message = mApp.On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox")))) != null);
            mApp.Form.Invoke((Action)message.Close);
            Assert.Equal(1, mApp.On(() => Tree.Nodes.Count));
            Assert.False(mApp.Field<Hashtable>("mStoredStates").ContainsKey("127.0.0.2"));

            // This adds the address the heartbeat already added, with the reader's real port.
            mApp.InDialog<FormAddReader>(() => mApp.Field<Button>("btnAddReader").PerformClick(), dialog =>
            {
                Set(dialog, "txtAddress", "127.0.0.1");
                Set(dialog, "txtPort", mApp.Reader.Port.ToString());
                ClickOK(dialog);
            });
            // Only the main form remains open once the dialog has closed.
            StandIn.WaitUntil(() => mApp.On(() => Application.OpenForms.Count) == 1);
            // The count stays at one, so a second add of a known address does not create another
            // node.
            Assert.Equal(1, mApp.On(() => Tree.Nodes.Count));
        }

        [Fact]
        public void P04_CheckingTheReaderTakesIt()
        {
            // The assertions follow without waiting, so taking the reader has to be complete by
            // the time the Checked setter returns.
            mApp.On(() => Tree.Nodes[0].Checked = true);
            Assert.True(mApp.Field<Hashtable>("mClients").ContainsKey("127.0.0.1"));
            // The reader is pointed at the form's three servers on ports 7797, 7798 and 7799, in
            // that order.
            Assert.Equal("127.0.0.1:7797", mApp.Get("NotifyAddress"));
            Assert.Equal("127.0.0.1:7798", mApp.Get("TagStreamAddress"));
            Assert.Equal("127.0.0.1:7799", mApp.Get("IOStreamAddress"));
            Assert.Equal("On", mApp.Get("AutoMode"));
            Assert.Equal("Terse", mApp.Get("TagStreamFormat"));
        }

        [Fact]
        public void P05_CheckingTheChildrenTurnsTheModesOnAndOff()
        {
            foreach (string mode in new[] { "Notify", "TagStream", "IOStream" })
            {
                mApp.On(() => Tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == mode).Checked = true);
                // The setting name is the node text plus "Mode". For example, "Notify" becomes
                // "NotifyMode".
                Assert.Equal("On", mApp.Get(mode + "Mode"));
            }
            // Index 1 is TagStream, following the child order that P02 checks.
            mApp.On(() => Tree.Nodes[0].Nodes[1].Checked = false);
            Assert.Equal("Off", mApp.Get("TagStreamMode"));
            mApp.On(() => Tree.Nodes[0].Nodes[1].Checked = true);
            Assert.Equal("On", mApp.Get("TagStreamMode"));
        }

        [Fact]
        public void P06_ReaderDataShowsInItsColors()
        {
            // Tags show in magenta, inputs in yellow and reader notifications in cyan.
            StandIn.WaitUntil(() => Shows(Color.Magenta, "Tag:E2001111, Ant:0"), 20);
            StandIn.WaitUntil(() => Shows(Color.Yellow, "IO:DI, Time:"), 20);
            StandIn.WaitUntil(() => Shows(Color.Cyan, "#ReaderName: Dock9"), 20);
        }

        [Fact]
        public void P07_ServersStopAndStartFromTheirList()
        {
            ListView servers = mApp.Field<ListView>("lsvServers");
            TalvoZa notify = mApp.Field<TalvoZa[]>("mServers")[0];
            // Row 0 belongs to the Notify server, the first element of mServers.
            mApp.On(() => servers.Items[0].Checked = false);
            Assert.False(notify.IsListening);
            Thread.Sleep(2500); // the stopped server's socket closes within two seconds
            mApp.On(() => servers.Items[0].Checked = true);
            Assert.True(notify.IsListening);
        }

        [Fact]
        public void P08_ConnectForwardsToTheHost()
        {
            CheckBox connect = mApp.Field<CheckBox>("chkConnect");
            Label status = mApp.Field<Label>("lblStatus");
            using (Listener host = new Listener())
            {
                // A click on a check box sets its CheckState.
                mApp.InDialog<FormConnectToHost>(() => connect.CheckState = CheckState.Checked, dialog =>
                {
                    Set(dialog, "txtHost", "127.0.0.1");
                    Set(dialog, "txtPort", host.Port.ToString());
                    ClickOK(dialog);
                });
                // Each forwarded tag line reaches the host ending in CR, LF and a NUL character.
                StandIn.WaitUntil(() => host.Received.Contains("Tag:E2001111, Ant:0\r\n\0"));
                StandIn.WaitUntil(() => host.Received.Contains("IO:DI, Time:"));
                // The status label turns green while the host is connected and red once the host's
                // listener is disposed.
                StandIn.WaitUntil(() => mApp.On(() => status.ForeColor) == Color.Green);
                // The host is disposed early to make the connection drop; the using block disposes
                // it again on exit.
                host.Dispose();
                StandIn.WaitUntil(() => mApp.On(() => status.ForeColor) == Color.Red);
            }
            mApp.On(() => connect.CheckState = CheckState.Unchecked);
            // Unchecking without a host gives the label its idle colour and leaves the director
            // disconnected.
            Assert.Equal(Color.LightSlateGray, mApp.On(() => status.ForeColor));
            Assert.False(mApp.Field<AlienDataDirector>("mDataDirector").IsConnectedToHost);
        }

        [Fact]
        public void P09_ClearEmptiesTheListAndNewMessagesStillShow()
        {
            // The button count is returned only because On needs a result.
            mApp.On(() => { mApp.Field<Button>("btnClear").PerformClick(); return Messages.Items.Count; });
            // Clear removes the rows but keeps the single column, so new messages can still be
            // added.
            Assert.Equal(1, mApp.On(() => Messages.Columns.Count));
            StandIn.WaitUntil(() => Shows(Color.Magenta, "Tag:E2001111"));
        }

        [Fact]
        public void P10_ClosingRestoresTheReader()
        {
            // The client is fetched before closing, because its connection is checked after the
            // form has gone.
            clsReader taken = (clsReader)mApp.Field<Hashtable>("mClients")["127.0.0.1"];
            mApp.Form.Invoke((Action)mApp.Form.Close);
            // Closing puts the reader back: the notify address is empty, every mode is off, and
            // the tag format returns from Terse to Text.
            Assert.Equal("", mApp.Get("NotifyAddress"));
            Assert.Equal("Off", mApp.Get("NotifyMode"));
            Assert.Equal("Off", mApp.Get("TagStreamMode"));
            Assert.Equal("Off", mApp.Get("IOStreamMode"));
            Assert.Equal("Off", mApp.Get("AutoMode"));
            Assert.Equal("Text", mApp.Get("TagStreamFormat"));
            Assert.False(taken.IsConnected);
        }
    }
}
