/*
 * Provides shared fixtures for the tests. Site starts a SqlServerStandIn loaded from the schema
 * and data scripts and wraps both providers around its connection string. TrackingAllowed serves a
 * tracking endpoint that allows every request. Session runs a form the way the program's entry
 * point would, on its own STA thread: a polling timer answers message boxes from a queue and
 * clicks the upsell window, while the test's actions are queued onto the form's thread once it is
 * shown. Parallel test runs are disabled for the assembly because Session scans
 * Application.OpenForms, which is shared by the whole process, so concurrent sessions would answer
 * each other's boxes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zalnevel.Extras.Providers;
using Zalnevel.KidReportsOnboarding;
using Zalnevel.StandIns;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalnevel.Tests
{
    /// <summary>
    /// A site's database on a fresh SQL Server stand-in, loaded with the schema and the start's data.
    /// </summary>
    public sealed class Site : IDisposable
    {
        public SqlServerStandIn Sql { get; }
        public DatabaseAccessProvider Database { get; }
        public ZalnevelDataProvider Data { get; }

        public Site()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            Sql = new SqlServerStandIn(0, Path.Combine(folder, "sql", "schema.sql"), Path.Combine(folder, "data.sql"));
            Database = new DatabaseAccessProvider(ConnectionString);
            Data = new ZalnevelDataProvider(Database);
        }

        /// <summary>
        /// Rebuilt from Sql.Port on every read. Tests pass it to the program as its first argument.
        /// </summary>
        public string ConnectionString => $"Data Source=127.0.0.1,{Sql.Port};Initial Catalog=Zalnevel;User ID=extras;Password=extras;Connect Timeout=5";

        public object Scalar(string sql, params SqlParameter[] parameters)
        {
            return Database.ExecuteScalar<object>(sql, CommandType.Text, parameters);
        }

        public void Dispose()
        {
            Sql.Dispose();
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is read back and then
        /// released. Nothing listens on it afterwards, which tests use to get a refused connection.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The test's own tracking service, which lets the add-on run: tests begin behind that check.
    /// </summary>
    public sealed class TrackingAllowed : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The property initializer runs before the constructor body, so the prefix is ready to
        /// register. The trailing slash is required for HttpListener prefixes.
        /// </summary>
        public string Address { get; } = $"http://127.0.0.1:{Site.FreePort()}/api/extras/tracking/";

        public TrackingAllowed()
        {
            listener.Prefixes.Add(Address);
            listener.Start();
            // A background thread answers every request with the same allowing JSON body, and it
            // does not keep the process alive.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        var answer = Encoding.UTF8.GetBytes("{\"Allowed\":true}");
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // Closed.
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Runs a window as Program.Main does, on a thread of its own, answering each message box in
    /// turn (OK unless told otherwise) and noting its text, and clicking the upsell window.
    /// </summary>
    public sealed class Session
    {
        /// <summary>
        /// Box texts in the order the timer found them. Boxes that are still open when the form
        /// closes are never recorded.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();
        public Queue<DialogResult> Answers { get; } = new Queue<DialogResult>();
        public bool UpsellShown { get; private set; }
        public bool OpenAfterActions { get; private set; }

        /// <summary>
        /// Windows Forms needs an STA thread with a message loop. The 50 ms timer polls from that
        /// loop because a modal box blocks the code that opened it, but its modal loop still runs
        /// the timer's ticks.
        /// </summary>
        public static Session Run(Func<Form> create, Action<MainForm, Session> actions = null, params DialogResult[] answers)
        {
            var session = new Session();
            foreach (var answer in answers)
            {
                session.Answers.Enqueue(answer);
            }

            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    var form = create();
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += (s, e) => session.AnswerDialogs();
                    timer.Start();
                    // Mono raises Shown even for a window that closed itself while loading.
                    form.Shown += (s, e) =>
                    {
                        if (form.IsHandleCreated)
                        {
                            // BeginInvoke runs the actions after the Shown handlers finish. The
                            // handle check skips a form that closed itself while loading.
                            form.BeginInvoke(new MethodInvoker(() => Act(form, actions, session, ref failure)));
                        }
                    };
                    Application.Run(form);
                    timer.Dispose();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join waits up to a minute for the form to close. Any exception from the thread or
            // from the actions is rethrown here, wrapped, after the thread has ended.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "The window did not close.");
            if (failure != null)
            {
                throw new Exception("The window failed.", failure);
            }

            return session;
        }

        /// <summary>
        /// An exception from the actions is stored rather than thrown, so the form still closes and
        /// the thread can finish. The ref writes into the variable captured by Run.
        /// </summary>
        private static void Act(Form form, Action<MainForm, Session> actions, Session session, ref Exception failure)
        {
            try
            {
                actions?.Invoke((MainForm)form, session);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // Recorded after the actions run and before the close, so it shows whether the
            // scripted steps themselves left the form open.
            session.OpenAfterActions = !form.IsDisposed && form.Visible;
            if (session.OpenAfterActions)
            {
                form.Close();
            }
        }

        private void AnswerDialogs()
        {
            // The list is copied first because answering a box closes it, which changes OpenForms
            // during the loop.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Message boxes are matched by their Mono type name, and their text is read from
                // that type's private msgbox_text field. Setting DialogResult closes the modal box
                // with the next queued answer.
                if (form.GetType().Name == "MessageBoxForm")
                {
                    Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                    form.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
                }
                else if (form is frmUpsell && !UpsellShown)
                {
                    UpsellShown = true;
                    // The upsell window is clicked only once, and through BeginInvoke, so the
                    // click runs after the current tick rather than inside it.
                    form.BeginInvoke(new MethodInvoker(() => Window.Click(form, form.ClientRectangle)));
                }
            }
        }
    }
}
