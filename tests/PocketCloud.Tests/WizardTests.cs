/*
 * Drives the setup wizard's Windows Forms pages inside the test process against the shared service
 * fixture, checking layout, sign-in outcomes, link clicks, diagnostic logging and the command-line
 * switch. Each test hands its UI work to OnUiThread, which runs it on a fresh STA thread, disposes
 * every open form afterwards and rethrows any failure on the test thread. Inside that thread,
 * Wizard shows the main form and waits for the sign-in page, Pump spins the message loop until a
 * condition holds or time runs out, and MessageBoxes closes and records message boxes on a timer.
 * Get and Resource reach private fields and the agent's resource strings by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PocketCloudAgent;
using Xunit;

namespace PocketCloud.Tests
{
    /// <summary>
    /// The setup wizard's forms run in this process (under xvfb-run) against the real
    /// service. The wizard reads PocketCloudConfig.txt beside PocketCloudAgent.exe, i.e. in this
    /// test's output folder.
    /// </summary>
    [Collection("Service")]
    public class WizardTests
    {
        /// <summary>
        /// Control codes passed to svc.Control: DESTROY before a sign-in test, GETSERVICESTATUS to
        /// read the service state back afterwards.
        /// </summary>
        const int DESTROY = 3, GETSERVICESTATUS = 4;
        /// <summary>
        /// The folder of the agent assembly, which is also where the wizard reads its config;
        /// resolved once for all tests.
        /// </summary>
        static readonly string AgentDir = Path.GetDirectoryName(typeof(GoogleLoginScreen).Assembly.Location);
        readonly ServiceFixture svc;

        public WizardTests(ServiceFixture svc)
        {
            this.svc = svc;
            // xUnit builds a new instance for each test, so this rewrites the config every time
            // and undoes any port a previous test wrote there.
            svc.WriteConfig(AgentDir, svc.ControlPort);
        }

        /// <summary>Runs the forms' part of a test on a thread of its own, the wizard's UI thread.</summary>
        static void OnUiThread(Action body)
        {
            // Written by the UI thread and read only after Join has returned.
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
                // Runs whether or not body threw, so no form from a failed test stays open.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    form.Dispose();
            });
            // Windows Forms controls expect a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Two minutes bounds a pump that never ends, so a hang fails here instead of blocking
            // the run.
            Assert.True(ui.Join(120000), "the wizard's thread hung");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Processes pending messages every 10 ms until done returns true (result true) or ms
        /// elapse (result false). done is tested after each DoEvents, so work queued by a click
        /// runs first; the default 30000 ms allows about 3000 rounds.
        /// </summary>
        static bool Pump(Func<bool> done, int ms = 30000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(10))
            {
                Application.DoEvents();
                if (done())
                    return true;
            }
            return false;
        }

        static T Shown<T>() where T : Form
        {
            // Only visible forms count, so a page that was hidden but left open reads as not shown
            // and yields null.
            return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
        }

        static T Get<T>(Form form, string name)
        {
            // Throws NullReferenceException when no such private field exists, and
            // InvalidCastException when it is not a T.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static string Resource(string name)
        {
            // The resources class is non-public, so its static string properties are read by
            // reflection to compare with what the wizard displays.
            Type resources = typeof(GoogleLoginScreen).Assembly.GetType("PocketCloudAgent.Properties.Resources");
            return (string)resources.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>The wizard's main window, shown as Application.Run shows it; Ended when it closes.</summary>
        sealed class Wizard
        {
            public readonly InstallWizardMainForm Main;
            public bool Ended;

            public Wizard(bool diagnose = false)
            {
                // Shown without Application.Run; Pump supplies the message loop instead.
                Main = new InstallWizardMainForm(diagnose);
                // Hooked before Show so a close during startup still sets Ended.
                Main.FormClosed += (s, e) => Ended = true;
                Main.Show();
                // Fails the test if the sign-in page is not visible within 30 s.
                Assert.True(Pump(() => Shown<GoogleLoginScreen>() != null));
            }

            /// <summary>
            /// Looked up afresh on each read, so it turns null once the sign-in page is hidden.
            /// </summary>
            public GoogleLoginScreen Page { get { return Shown<GoogleLoginScreen>(); } }
        }

        /// <summary>Closes each message box shown while it lives and keeps its texts.</summary>
        sealed class MessageBoxes : IDisposable
        {
            public readonly List<string> Texts = new List<string>();
            /// <summary>
            /// A forms timer ticks on the thread that created it, so it only fires while that
            /// thread pumps messages, either in Pump or in a message box's own loop.
            /// </summary>
            readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

            public MessageBoxes()
            {
                timer.Tick += (s, e) =>
                {
                    // Boxes are found by type name among the open forms; ToList copies the list
                    // because Close changes OpenForms during the loop.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                    {
                        // Every private string field is kept, so the body text is recorded along
                        // with the caption; a null field joins as an empty line.
                        IEnumerable<string> fields = box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                            .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box));
                        // The caption comes first in each entry, which the rejected sign-in test
                        // checks with StartsWith.
                        Texts.Add(box.Text + "\n" + string.Join("\n", fields));
                        box.Close();
                    }
                };
                timer.Start();
            }

            public void Dispose()
            {
                // Stops closing further boxes; the texts gathered so far stay readable.
                timer.Dispose();
            }
        }

        /// <summary>Every control has a place and a size inside its parent; labels and buttons have text.</summary>
        static void AssertLaidOut(Form page, params string[] emptyByCode)
        {
            // The tree is walked depth-first with an explicit stack. The page itself needs a title
            // and a client area of at least 300 by 200.
            Assert.False(string.IsNullOrEmpty(page.Text));
            Assert.True(page.ClientSize.Width >= 300 && page.ClientSize.Height >= 200);
            Stack<Control> controls = new Stack<Control>(page.Controls.Cast<Control>());
            while (controls.Count > 0)
            {
                Control c = controls.Pop();
                // Each control must be non-empty and lie wholly inside its parent's client
                // rectangle; the message names the control and its bounds.
                Assert.True(c.Width > 0 && c.Height > 0 && c.Parent.ClientRectangle.Contains(c.Bounds), c.Name + " " + c.Bounds);
                // Names in emptyByCode are controls whose text the code fills later, so they may
                // be blank here.
                if ((c is Label || c is ButtonBase) && !emptyByCode.Contains(c.Name))
                    Assert.False(string.IsNullOrEmpty(c.Text), c.Name + " has no text");
                foreach (Control child in c.Controls)
                    controls.Push(child);
            }
        }

        static void Type(GoogleLoginScreen page, string user, string password)
        {
            // Sets the private text boxes directly, without key events.
            Get<TextBox>(page, "UserNameTextBox").Text = user;
            Get<TextBox>(page, "PasswordTextBox").Text = password;
        }

        [Fact]
        public void StartShowsTheSignInPageAndClosingItEndsTheWizard()
        {
            OnUiThread(() =>
            {
                Wizard wizard = new Wizard();
                Assert.False(wizard.Main.Visible);
                // Only the status label may be blank before any sign-in.
                AssertLaidOut(wizard.Page, "LoginStatusLabel");
                Assert.Equal("Next", Get<Button>(wizard.Page, "GoogleNextButton").Text);
                Assert.Equal("Skip", Get<Button>(wizard.Page, "GoogleSkipButton").Text);
                // Closing the sign-in page alone must close the main form too, which sets Ended.
                wizard.Page.Close();
                Assert.True(Pump(() => wizard.Ended));
            });
        }

        [Fact]
        public void SignInShowsTheStatusThenTheCompletionPagesAndFinishEndsTheWizard()
        {
            // Reset before the wizard starts, and the peer's recorded frames cleared, so Next
            // later finds this test's login frame.
            svc.Control(DESTROY);
            svc.Peer.Clear();
            OnUiThread(() =>
            {
                Wizard wizard = new Wizard();
                MessageBoxes boxes = new MessageBoxes();
                GoogleLoginScreen page = wizard.Page;
                Type(page, ServiceFixture.Account, ServiceFixture.Password);
                Get<Button>(page, "GoogleNextButton").PerformClick();
                // Checked straight after the click with no pumping, so the status text, spinner
                // and disabled Next must be set by the click handler itself.
                Assert.Equal(Resource("WINCOMPWIZ_STRING1"), Get<Label>(page, "LoginStatusLabel").Text);
                Assert.True(Get<PictureBox>(page, "LoginSpinnerPictureBox").Visible);
                Assert.False(Get<Button>(page, "GoogleNextButton").Enabled);

                Assert.True(Pump(() => Shown<CompleteWizardScreen1>() != null));
                // The sign-in page is hidden, not closed, once the first completion page appears.
                Assert.False(page.Visible);
                AssertLaidOut(Shown<CompleteWizardScreen1>());
                Get<Button>(Shown<CompleteWizardScreen1>(), "CompleteScreen1NextButton").PerformClick();
                Assert.True(Pump(() => Shown<CompleteWizardScreen2>() != null));
                AssertLaidOut(Shown<CompleteWizardScreen2>());
                Get<Button>(Shown<CompleteWizardScreen2>(), "CompleteScreen2FinishButton").PerformClick();
                Assert.True(Pump(() => wizard.Ended));
                // Disposed explicitly so the emptiness check runs after the timer stops, still on
                // the UI thread.
                boxes.Dispose();
                Assert.Empty(boxes.Texts);
            });
            Frame login = svc.Peer.Next(Peer.SVC_LOGIN);
            // The login frame's first four bytes, read as an Int32, must be 0.
            Assert.Equal(0, BitConverter.ToInt32(login.Payload, 0));
            // The wizard closed its link to the service; the sign-in stays.
            Assert.Contains("<LoginState>1</LoginState>", svc.Control(GETSERVICESTATUS).Element("Data").Value);
            // The account is also written back to the config.
            Assert.Equal(ServiceFixture.Account, svc.ConfigValue("Username"));
        }

        /// <summary>
        /// Each row pairs credentials with the resource name of the message the rejection must
        /// show.
        /// </summary>
        [Theory]
        [InlineData(ServiceFixture.Account, "wrong", "WINCOMP_STRING66")]
        [InlineData("nobody@gmail.com", "secret", "WINCOMP_STRING67")]
        [InlineData("busy@gmail.com", "secret", "WINCOMP_STRING9")]
        [InlineData("old@gmail.com", "secret", "WINCOMP_STRING69")]
        public void RejectedSignInShowsItsMessageAndNextWorksAgain(string user, string password, string message)
        {
            OnUiThread(() =>
            {
                Wizard wizard = new Wizard();
                using (MessageBoxes boxes = new MessageBoxes())
                {
                    Type(wizard.Page, user, password);
                    Get<Button>(wizard.Page, "GoogleNextButton").PerformClick();
                    // Waits for both the box and a re-enabled Next, so the handler has finished
                    // resetting the page.
                    Assert.True(Pump(() => boxes.Texts.Count > 0 && Get<Button>(wizard.Page, "GoogleNextButton").Enabled));
                    // Single also proves that only one box appeared.
                    Assert.Contains(Resource(message), boxes.Texts.Single());
                    Assert.StartsWith(Resource("WINCOMP_STRING21"), boxes.Texts[0]);
                }
                // After the box has closed, the status is blank, the spinner hidden and no
                // completion page opened.
                Assert.Equal("", Get<Label>(wizard.Page, "LoginStatusLabel").Text);
                Assert.False(Get<PictureBox>(wizard.Page, "LoginSpinnerPictureBox").Visible);
                Assert.Null(Shown<CompleteWizardScreen1>());
            });
        }

        [Fact]
        public void UnreachableServiceShowsTheCannotConnectMessage()
        {
            // Points the config at a port where nothing listens, so connecting fails.
            svc.WriteConfig(AgentDir, ServiceFixture.FreePort());
            OnUiThread(() =>
            {
                Wizard wizard = new Wizard();
                using (MessageBoxes boxes = new MessageBoxes())
                {
                    Type(wizard.Page, ServiceFixture.Account, ServiceFixture.Password);
                    Get<Button>(wizard.Page, "GoogleNextButton").PerformClick();
                    Assert.True(Pump(() => boxes.Texts.Count > 0 && Get<Button>(wizard.Page, "GoogleNextButton").Enabled));
                    Assert.Contains(Resource("WINCOMP_STRING65"), boxes.Texts.Single());
                }
            });
        }

        [Fact]
        public void SignInAfterTheServiceRestartedUsesANewLink()
        {
            OnUiThread(() =>
            {
                Wizard wizard = new Wizard();
                using (MessageBoxes boxes = new MessageBoxes())
                {
                    Type(wizard.Page, ServiceFixture.Account, "wrong");
                    Get<Button>(wizard.Page, "GoogleNextButton").PerformClick();
                    Assert.True(Pump(() => boxes.Texts.Count > 0 && Get<Button>(wizard.Page, "GoogleNextButton").Enabled));
                    // The service restarts after the first rejection and the config gets the new
                    // control port; reaching the completion page shows the second attempt opened a
                    // fresh link.
                    svc.Stop();
                    svc.Start();
                    svc.WriteConfig(AgentDir, svc.ControlPort);
                    Type(wizard.Page, ServiceFixture.Account, ServiceFixture.Password);
                    Get<Button>(wizard.Page, "GoogleNextButton").PerformClick();
                    Assert.True(Pump(() => Shown<CompleteWizardScreen1>() != null));
                    // Only the first rejection's box; the successful attempt must raise none.
                    Assert.Single(boxes.Texts);
                }
            });
        }

        [Theory]
        [InlineData("GoogleSkipButton")]
        [InlineData("GoogleNextButton")]
        public void SkipOrNextWithEmptyFieldsGoesOnWithoutTheService(string button)
        {
            // A listener that never accepts goes into the config; if the button opened a
            // connection, Pending would turn true.
            TcpListener service = new TcpListener(IPAddress.Loopback, 0);
            service.Start();
            svc.WriteConfig(AgentDir, ((IPEndPoint)service.LocalEndpoint).Port);
            try
            {
                OnUiThread(() =>
                {
                    Wizard wizard = new Wizard();
                    Get<Button>(wizard.Page, button).PerformClick();
                    Assert.True(Pump(() => Shown<CompleteWizardScreen1>() != null));
                    // Tested once the completion page is visible, after the click has been fully
                    // handled.
                    Assert.False(service.Pending());
                });
            }
            finally
            {
                // Stopped in finally even when the UI part fails, so the port is released.
                service.Stop();
            }
        }

        [Fact]
        public void EmailCompletesToGmail()
        {
            OnUiThread(() =>
            {
                Wizard wizard = new Wizard();
                TextBox user = Get<TextBox>(wizard.Page, "UserNameTextBox");
                // Typing: each key replaces the selection at the caret.
                foreach (char key in "anna@")
                    user.SelectedText = key.ToString();
                // Typing the at sign completes the domain and selects the added part, so the next
                // key overwrites it.
                Assert.Equal("anna@gmail.com", user.Text);
                Assert.Equal("gmail.com", user.SelectedText);

                // Second case: a bare name is completed when the field loses focus; Pump allows 5
                // s and reports the text on failure.
                user.Text = "anna";
                user.Focus();
                Get<TextBox>(wizard.Page, "PasswordTextBox").Focus();
                Assert.True(Pump(() => user.Text == "anna@gmail.com", 5000), user.Text);
            });
        }

        [Fact]
        public void LinksAndBadgesKeepTheWizardRunningWithoutABrowser()
        {
            OnUiThread(() =>
            {
                Wizard wizard = new Wizard();
                // Clicks go through the protected handlers; none may end the wizard or raise an
                // error when no browser opens.
                Click(Get<LinkLabel>(wizard.Page, "CreateGmailLabel"));
                Get<Button>(wizard.Page, "GoogleSkipButton").PerformClick();
                Get<Button>(Shown<CompleteWizardScreen1>(), "CompleteScreen1NextButton").PerformClick();
                Assert.True(Pump(() => Shown<CompleteWizardScreen2>() != null));
                CompleteWizardScreen2 last = Shown<CompleteWizardScreen2>();
                foreach (string name in new[] { "IOSBadgePictureBox", "GooglePlayBadgePictureBox", "PocketCloudBadgePictureBox", "label3", "LearnMore" })
                    Click(Get<Control>(last, name));
                // Lets any work posted by the clicks run before checking that the last page is
                // still up.
                Application.DoEvents();
                Assert.True(last.Visible);
                Assert.False(wizard.Ended);
            });
        }

        /// <summary>
        /// Calls the protected handler a user click would reach: OnLinkClicked with the first link
        /// for a LinkLabel, OnClick otherwise. An exception from a handler comes back wrapped in
        /// TargetInvocationException and fails the test.
        /// </summary>
        static void Click(Control control)
        {
            LinkLabel link = control as LinkLabel;
            if (link != null)
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            else
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void DiagnoseModeWritesTheApplicationLog()
        {
            // Diagnose mode takes its log path and flag from the registry; the previous values are
            // kept to be put back in finally.
            string log = Path.Combine(svc.Dir, "wizard-log.txt");
            object appFile = SwapProductValue("DebugAppFile", log), enable = SwapProductValue("DebugEnable", 0);
            try
            {
                OnUiThread(() =>
                {
                    Wizard wizard = new Wizard(true);
                    // A distinctive password, so the log can be searched for it.
                    Type(wizard.Page, ServiceFixture.Account, "Wr0ngPass");
                    using (MessageBoxes boxes = new MessageBoxes())
                    {
                        Get<Button>(wizard.Page, "GoogleNextButton").PerformClick();
                        Assert.True(Pump(() => boxes.Texts.Count > 0));
                    }
                });
                string text = File.ReadAllText(log);
                // The log must record the page and the login result but never the typed password.
                Assert.Contains("showing the sign-in page", text);
                Assert.Contains("Login returned 2", text);
                Assert.DoesNotContain("Wr0ngPass", text);
                // The wizard put DebugEnable back as it was.
                Assert.Equal(0, SwapProductValue("DebugEnable", 0));
            }
            finally
            {
                // Restores both values; a saved null deletes the value the test added.
                SwapProductValue("DebugAppFile", appFile);
                SwapProductValue("DebugEnable", enable);
            }
        }

        /// <summary>Sets a value of the product's registry key (null: removes it) and returns the one it had.</summary>
        static object SwapProductValue(string name, object value)
        {
            // CreateSubKey opens the key or creates it when missing; under HKLM this needs write
            // access.
            using (RegistryKey product = Registry.LocalMachine.CreateSubKey(@"Software\Talnerel\PocketCloud Windows Companion"))
            {
                object old = product.GetValue(name);
                // A null value means remove; removal is skipped when nothing was set, because
                // DeleteValue throws for a missing name.
                if (value != null)
                    product.SetValue(name, value);
                else if (old != null)
                    product.DeleteValue(name);
                return old;
            }
        }

        [Fact]
        public void RemoteDesktopSwitchEndsWithoutAWindow()
        {
            // Starts the agent executable under mono in a separate process with the -r switch, its
            // path quoted in case it has spaces.
            using (System.Diagnostics.Process wizard = ServiceFixture.Run("mono", Path.Combine(ServiceFixture.Top, "bin"),
                "\"" + Path.Combine(AgentDir, "PocketCloudAgent.exe") + "\" -r"))
            {
                // Must exit with code 0 within 30 s with nobody there to close a window.
                Assert.True(wizard.WaitForExit(30000));
                Assert.Equal(0, wizard.ExitCode);
            }
            // Without WMI no group is found, and that grants no Remote Desktop rights.
            Assert.False((bool)typeof(GoogleLoginScreen).Assembly.GetType("PocketCloudAgent.WMIHelper")
                .GetMethod("IsUserHasRDPPrivlege").Invoke(null, new object[] { Environment.UserName }));
        }

        [Fact]
        public void CompletionPageWithPresenceUpdateReachesThePeer()
        {
            // Signed in and the peer cleared first, so the next presence frame comes from this
            // page.
            svc.SignIn();
            svc.Peer.Clear();
            // Constructing and showing the page is enough; OnUiThread disposes it when the thread
            // ends.
            OnUiThread(() => new CompleteWizardScreen2(true).Show());
            // Read after the UI thread has finished; the frame's text must equal the literal
            // exactly.
            Frame presence = svc.Peer.Next(Peer.SVC_PRESENCE);
            Assert.NotNull(presence);
            Assert.Equal("online,", presence.Text);
        }
    }
}
