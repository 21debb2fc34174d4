/*
 * Three modal dialogs built on DarkDialog: a delete confirmation, the new-instance form and the
 * Microsoft device-code sign-in. Each places its controls with Put at fixed coordinates and
 * reports success by setting DialogResult to OK before closing. The confirmation and new-instance
 * dialogs end with ConfirmDialog.Footer; the sign-in dialog uses its own Start button instead. The
 * two dialogs that wait on the network check IsDisposed after each await, since the user can close
 * them first. The sign-in dialog also cancels its token wait when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace AbyssLauncher
{
    /// <summary>Asks before something is removed: Cancel, or the OK button that returns DialogResult.OK.</summary>
    class ConfirmDialog : DarkDialog
    {
        public ConfirmDialog(string heading, string text, string okLabel) : base(heading, 480, 236)
        {
            Caption c = Put(new Caption(text), 28, 92);
            c.Size = new Size(Theme.S(424), Theme.S(56));
            Btn ok = new Btn(okLabel, null, BtnStyle.Danger);
            // Only this button returns OK; every other way out gives the caller a result other
            // than OK.
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Footer(this, ok);
        }

        /// <summary>The dialog's action button in the bottom right corner, with Cancel beside it.</summary>
        internal static void Footer(Form dialog, Btn ok)
        {
            Btn cancel = new Btn("Cancel", null, BtnStyle.Secondary);
            cancel.Click += (s, e) => { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
            dialog.Controls.Add(ok);
            dialog.Controls.Add(cancel);
            // Positions are computed once, from the current ClientSize and the button widths, so
            // the dialog size and button text must be final before Footer runs. OK sits S(28) from
            // the right edge and S(24) from the bottom.
            ok.Location = new Point(dialog.ClientSize.Width - Theme.S(28) - ok.Width, dialog.ClientSize.Height - Theme.S(24) - ok.Height);
            // Cancel goes S(10) to the left of OK, on the same row.
            cancel.Location = new Point(ok.Left - Theme.S(10) - cancel.Width, ok.Top);
        }
    }

    /// <summary>Name, Minecraft release and loader for MainForm.NewInstance.</summary>
    class NewInstanceDialog : DarkDialog
    {
        readonly TextInput name = new TextInput("Instance name", null);
        readonly Dropdown version = new Dropdown("");
        readonly Segmented loader = new Segmented("Fabric", "Vanilla");
        readonly Caption note = new Caption("");

        public NewInstanceDialog() : base("New instance", 520, 400)
        {
            Put(new Caption("Name"), 28, 92).Width = Theme.S(300);
            Put(name, 28, 116).Width = Theme.S(464);
            Put(new Caption("Minecraft version"), 28, 176).Width = Theme.S(220);
            Put(version, 28, 200).Width = Theme.S(220);
            Put(new Caption("Loader"), 272, 176).Width = Theme.S(220);
            Put(loader, 272, 198);
            Put(note, 28, 256).Size = new Size(Theme.S(464), Theme.S(44));
            // The note serves as the error line for both loading and validation, so it is colored
            // Danger from the start.
            note.Color = Theme.Danger;

            Btn create = new Btn("Create", "\uE710", BtnStyle.Primary);
            create.Click += (s, e) => Create();
            ConfirmDialog.Footer(this, create);
            // Versions load once the dialog is on screen rather than in the constructor, so the
            // window appears while the list is being fetched.
            Shown += (s, e) => LoadVersions();
        }

        public string InstanceName { get { return name.Text.Trim(); } }
        public string Version { get { return version.SelectedItem; } }
        /// <summary>
        /// Segment 0 is Fabric and any other segment is vanilla; the caller receives these
        /// lower-case names.
        /// </summary>
        public string Loader { get { return loader.Selected == 0 ? "fabric" : "vanilla"; } }

        async void LoadVersions()
        {
            try
            {
                List<string> ids = await Launcher.Releases();
                // The dialog may have been closed during the request; in that case the dropdown is
                // not filled.
                if (IsDisposed) return;
                version.Items.AddRange(ids);
                // Preselects "1.21.11" when the list has it. Otherwise IndexOf gives -1 and Max
                // turns that into 0, the first and newest release.
                version.SetSilently(Math.Max(0, ids.IndexOf("1.21.11")));
            }
            catch (Exception ex)
            {
                // A failed fetch leaves the list unfilled and the reason in the note.
                if (!IsDisposed) note.Text = "Could not load the Minecraft versions: " + ex.Message;
            }
        }

        void Create()
        {
            // The checks run in order, so an empty name is reported before a missing version; the
            // dialog closes only when both pass.
            if (InstanceName.Length == 0) note.Text = "Give the instance a name.";
            else if (Version == null) note.Text = "Pick a Minecraft version.";
            else { DialogResult = DialogResult.OK; Close(); }
        }
    }

    /// <summary>
    /// Microsoft's device-code sign-in: shows the code to type in at Microsoft's page, waits
    /// for it, then signs in to Minecraft. Result is the new account.
    /// </summary>
    class MicrosoftSignInDialog : DarkDialog
    {
        /// <summary>
        /// Set only on success, just before DialogResult becomes OK.
        /// </summary>
        public Account Result;
        readonly AppSettings settings;
        readonly TextInput clientId = new TextInput("Application (client) ID", null);
        readonly Btn start = new Btn("Start sign-in", "\uE8D7", BtnStyle.Primary);
        readonly Heading code = new Heading("", 22f);
        readonly Caption note = new Caption("");
        /// <summary>
        /// Cancelled in OnFormClosed so WaitForToken stops when the user closes the window.
        /// </summary>
        readonly CancellationTokenSource cancel = new CancellationTokenSource();

        public MicrosoftSignInDialog(AppSettings settings) : base("Add Microsoft account", 540, 420)
        {
            this.settings = settings;
            Put(new Caption("Sign in with the Microsoft account that owns Minecraft. The launcher never sees your password."), 28, 92)
                .Size = new Size(Theme.S(484), Theme.S(40));
            Put(new Caption("Microsoft sign-in app ID"), 28, 140).Width = Theme.S(300);
            Put(clientId, 28, 164).Width = Theme.S(484);
            // Prefilled from the saved settings; whatever ID is typed here is written back when
            // sign-in starts.
            clientId.Text = settings.MsClientId;
            Put(start, 28, 222);
            Put(code, 28, 274).Width = Theme.S(484);
            Put(note, 28, 326).Size = new Size(Theme.S(484), Theme.S(64));
            start.Click += (s, e) => SignIn();
        }

        void Say(string text, bool error)
        {
            note.Color = error ? Theme.Danger : Theme.Dim;
            note.Text = text;
        }

        async void SignIn()
        {
            string id = clientId.Text.Trim();
            // The ID is checked locally first, so no request is made with a value
            // Auth.ValidClientId rejects.
            if (!Auth.ValidClientId(id))
            {
                Say("That is not an app ID. It looks like 00000000-0000-0000-0000-000000000000.", true);
                return;
            }
            settings.MsClientId = id;
            // Saved before any request, so the ID persists even if the sign-in later fails.
            settings.Save();
            // Disabled so a second click cannot start a parallel flow; the error path turns it
            // back on.
            start.Enabled = false;
            try
            {
                DeviceCodeInfo info = await Auth.StartDeviceCode(id);
                code.Text = info.UserCode;
                Say("Open " + info.VerificationUri + " and enter this code. This window closes by itself when you are done.", false);
                // Opens the verification page through the desktop shell while the code is on
                // screen.
                InstancePage.Shell(info.VerificationUri);
                // Waits until the user finishes at the page or the token is cancelled; the
                // Microsoft tokens are then used for the Minecraft login.
                MsTokens tokens = await Auth.WaitForToken(id, info, cancel.Token);
                McLogin login = await Auth.MinecraftLogin(tokens.Access);
                Result = Auth.FromLogin(tokens, login);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (OperationCanceledException)
            {
                // The dialog was closed while it waited.
            }
            catch (Exception ex)
            {
                // Nothing on the form is touched once it has been disposed.
                if (IsDisposed) return;
                code.Text = "";
                // AuthException messages are shown as they are; any other failure is presented as
                // a connection problem.
                Say(ex is AuthException ? ex.Message : "Could not reach Microsoft: " + ex.Message, true);
                start.Enabled = true;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancelling ends a pending WaitForToken; its OperationCanceledException is then
            // ignored by the handler in SignIn.
            cancel.Cancel();
            base.OnFormClosed(e);
        }
    }
}
