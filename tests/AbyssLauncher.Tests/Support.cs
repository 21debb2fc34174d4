/*
 * Shared helpers for the tests. They find the repository, start a single Python server process per
 * run and point the launcher at it through ABYSS_MIRROR. They also run UI work on one background
 * STA thread fed from a queue. On that thread they drive forms the way a user would, by pumping
 * messages, raising clicks and handing over modal dialogs once they open. The server, the UI
 * thread and the on-disk folders are shared across tests, which is why parallel runs are off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AbyssLauncher.Tests
{
    /// <summary>
    /// The stand-in server, one UI thread for every form the tests make, and small ways to
    /// click and answer dialogs the way a user would.
    /// </summary>
    static class Support
    {
        public static readonly string Repo = FindRepo();
        static Process server;
        public static string Mirror;

        static string FindRepo()
        {
            DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "stubs", "server.py"))) d = d.Parent;
            return d.FullName;
        }

        public static void Server()
        {
            // The server starts only on the first call; later calls just set the environment
            // variable and cache folder again.
            if (server == null)
            {
                ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "server.py") + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                server = Process.Start(psi);
                // Blocks until the server prints its first line, then strips the "listening on "
                // prefix to keep the address.
                Mirror = server.StandardOutput.ReadLine().Replace("listening on ", "");
                // Kills the server when the test process exits, ignoring errors if it has already
                // stopped.
                AppDomain.CurrentDomain.ProcessExit += delegate { try { server.Kill(); } catch { } };
            }
            Environment.SetEnvironmentVariable("ABYSS_MIRROR", Mirror);
            // As Program.Main does; without it every icon load fails and stays failed.
            Images.CacheDir = Path.Combine(Paths.Cache, "icons");
        }

        /// <summary>
        /// Task.Run runs the async function without the caller's synchronization context, so its
        /// continuations never wait for the calling thread, which may be the blocked UI thread.
        /// </summary>
        public static T Wait<T>(Func<Task<T>> f) { return Task.Run(f).GetAwaiter().GetResult(); }

        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Thread ui;

        /// <summary>Runs on the one UI thread, so forms made in one test live on in the next.</summary>
        public static void OnUi(Action a)
        {
            // The lock ensures that only one UI thread is ever created, even when calls race.
            lock (work)
                if (ui == null)
                {
                    // The loop never ends because nothing completes the queue. IsBackground keeps
                    // the thread from holding the process open, and STA is required by Windows
                    // Forms.
                    ui = new Thread(delegate() { foreach (Action w in work.GetConsumingEnumerable()) w(); });
                    ui.IsBackground = true;
                    ui.SetApartmentState(ApartmentState.STA);
                    ui.Start();
                }
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // done is set in finally, so the waiting test thread resumes even when the action
                // throws. The exception is carried back to the test thread.
                work.Add(delegate { try { a(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            // The exception is rethrown on the test thread, keeping its message and the original
            // as the inner exception.
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>Pumps the UI thread's messages until the condition holds.</summary>
        public static void Pump(Func<bool> until, int seconds = 30)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!until())
            {
                // The condition is tested first, so one that already holds returns at once.
                // Otherwise messages are pumped every 15 ms until the time limit is reached.
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("gave up waiting");
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        public static void Click(Control c)
        {
            // Calls the protected OnClick through reflection, which raises the control's Click
            // handlers without a real mouse event.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>Once a dialog of type T is up (inside its modal loop), hands it to act.</summary>
        public static void WhenOpen<T>(Action<T> act) where T : Form
        {
            // A Forms timer ticks from the thread's message loop, including a dialog's modal loop,
            // so it must be started before the code that shows the dialog. There is no time limit.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 50;
            t.Tick += delegate
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                // Stopping before act runs means act cannot be started a second time if it pumps
                // messages itself.
                t.Stop();
                t.Dispose();
                act(f);
            };
            t.Start();
        }

        /// <summary>
        /// Walks depth-first, listing each parent before its descendants and leaving out root
        /// itself.
        /// </summary>
        public static List<T> All<T>(Control root) where T : Control
        {
            List<T> list = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) list.Add((T)c);
                list.AddRange(All<T>(c));
            }
            return list;
        }

        public static Btn Button(Control root, string text)
        {
            // First throws if no Btn has exactly this text.
            return All<Btn>(root).First(b => b.Text == text);
        }

        public static T Field<T>(object o, string name)
        {
            // Looks only at fields declared on the object's own runtime type. An unknown name
            // makes GetField return null, and the call then throws.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static Instance NewInstance(string version, string loader)
        {
            return Instances.Create("Test " + Guid.NewGuid().ToString("N").Substring(0, 6), version, loader);
        }

        /// <summary>Waits for the stand-in game to write its log, then ends the game.</summary>
        public static string GameLog(Instance inst, Process game)
        {
            string log = Path.Combine(inst.GameDir, "logs", "latest.log");
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Polls every 50 ms until latest.log contains "arguments:". It stops with a
                // timeout after 60 seconds or if the game exits first.
                while (!(File.Exists(log) && File.ReadAllText(log).Contains("arguments:")))
                {
                    if (sw.Elapsed.TotalSeconds > 60 || game.HasExited) throw new TimeoutException("the game wrote no log");
                    Thread.Sleep(50);
                }
                return File.ReadAllText(log);
            }
            finally
            {
                // The game is killed whether the log arrived or the wait timed out.
                if (!game.HasExited) game.Kill();
            }
        }
    }
}
