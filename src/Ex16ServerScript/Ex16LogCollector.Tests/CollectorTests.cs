/*
 * Runs the collector end to end and checks only the files it leaves behind. Each test writes a
 * JSON store of mailboxes and audit entries, and most also write a credential file. Run then
 * starts the built program with an environment that points it at a temporary windows folder, the
 * stubs module folder and that store. The test then reads back the event files it expects and
 * compares their names and their UTF-16 text. Every test class instance gets its own temporary
 * folder, and Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Ex16LogCollector.Tests
{
    // Each test starts the built Ex16LogCollector as its users do: its own Main, in a process of its own, with
    // the Exchange stand-in from stubs/ on PSModulePath and a store that the test writes.
    public class CollectorTests : IDisposable
    {
        /// <summary>
        /// Passed to the program as COMPUTERNAME; mailboxes with any other server name, such as
        /// "EXCH02", are expected to yield no file.
        /// </summary>
        const string Server = "localhost";
        const string Folders = @"\Drafts";
        /// <summary>
        /// The "s" round trip drops the sub-second part, so 10:15:42.731 becomes 10:15:42. At()
        /// times then survive the "s" strings in Entry unchanged, and FileName and the "Time of
        /// action" check agree with what the program parses.
        /// </summary>
        static readonly DateTime HourAgo = DateTime.Parse(DateTime.Now.AddHours(-1).ToString("s"));

        /// <summary>
        /// A fresh folder per test instance, so no run sees another test's store, markers or event
        /// files.
        /// </summary>
        readonly string work = Directory.CreateTempSubdirectory("ex16-").FullName;
        string Windir => Path.Combine(work, "windows");
        // the paths as Program.cs builds them
        string CredPath => Windir + @"\LP_LA\Crd.dat";
        string NonownerLogs => Windir + @"\LA_Exch_NON_OWN_AG\NonownerLogs";
        // where the script writes the event files: the same path, its separators taken as folders
        string EventFolder => NonownerLogs.Replace('\\', Path.DirectorySeparatorChar);

        public void Dispose() => Directory.Delete(work, true);

        /// <summary>
        /// Serializes the mailboxes under a "Mailboxes" property, which is the store shape the
        /// stubs read through EXCHANGE_STANDIN_STORE.
        /// </summary>
        void Run(params object[] mailboxes)
        {
            string store = Path.Combine(work, "store.json");
            File.WriteAllText(store, JsonSerializer.Serialize(new { Mailboxes = mailboxes }));
            string root = AppContext.BaseDirectory;
            // Walks up from the test output folder until it reaches the folder that holds stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root)!;
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work };
            // Reaches the program's DLL by swapping the test project's name for the program's in
            // the test output path, so both projects must build to matching folder layouts.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory.Replace("Ex16LogCollector.Tests", "Ex16LogCollector"), "Ex16LogCollector.dll"));
            start.Environment["windir"] = Windir;
            start.Environment["COMPUTERNAME"] = Server;
            start.Environment["PSModulePath"] = Path.Combine(root, "stubs");
            start.Environment["EXCHANGE_STANDIN_STORE"] = store;
            using var program = Process.Start(start)!;
            // Only a timely exit is asserted; the exit code is ignored, and results are judged by
            // files alone.
            Assert.True(program.WaitForExit(120_000));
        }

        static DateTime At(int minute) => HourAgo.AddMinutes(minute);

        static object Mailbox(string identity, string server, Guid guid, params object[] auditLog) =>
            new { Identity = identity, ServerName = server, ExchangeGuid = guid, AuditLog = auditLog };

        /// <summary>
        /// folders defaults to "", which the cases below use for an entry with no folder list.
        /// </summary>
        static object Entry(DateTime when, string operation, string? subject = "Budget", string? subjects = null, string folders = "") =>
            new
            {
                LastAccessed = when.ToString("s"), Operation = operation, LogonUserDisplayName = "Bob Delegate",
                MailboxResolvedOwnerName = "Alice", ItemSubject = subject, SourceItemSubjectsList = subjects,
                SourceFolderPathNamesList = folders, FolderPathName = @"\Inbox", DestFolderPathName = @"\Archive",
                LogonType = "Delegate", ClientProcessName = "OUTLOOK.EXE", ClientInfoString = "Client=MSExchangeRPC",
                ClientVersion = "15.1.2507.6", ExternalAccess = false, ClientIPAddress = "192.0.2.10"
            };

        /// <summary>
        /// ToFileTime turns the local time into UTC ticks since 1601, followed by the literal
        /// separator and the mailbox GUID.
        /// </summary>
        static string FileName(DateTime when, Guid guid) => $"{when.ToFileTime()}(_IXDELOR_SEP_){guid}.txt";

        string ReadEvent(string name)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(EventFolder, name));
            // Event files must begin with the UTF-16 little-endian byte order mark, and the text
            // after it is decoded as UTF-16.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2));
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }

        [Fact]
        public void CredentialsAreTakenAndTheRunIsMarkedDone()
        {
            File.WriteAllText(CredPath, "contoso\\admin\r\nP@ssw0rd\r\n", Encoding.Unicode);
            // A leftover Error.txt that the run must remove.
            File.WriteAllText(NonownerLogs + @"\Error.txt", "stale");
            Run();
            Assert.False(File.Exists(CredPath));
            Assert.False(File.Exists(NonownerLogs + @"\Error.txt"));
            Assert.True(File.Exists(NonownerLogs + @"\Col.dat"));

            // The first run consumed the credential file, so this second run has none, yet the
            // Col.dat marker must still come back.
            File.Delete(NonownerLogs + @"\Col.dat");
            Run();
            Assert.True(File.Exists(NonownerLogs + @"\Col.dat"));
        }

        [Fact]
        public void EachEventOfTheLastSixHoursOnThisServerBecomesOneFile()
        {
            Guid alice = Guid.NewGuid(), bob = Guid.NewGuid();
            File.WriteAllText(CredPath, "contoso\\admin\r\nP@ssw0rd\r\n", Encoding.Unicode);
            // The entry seven hours old and carol's entry on EXCH02 must both be left out, which
            // leaves four files.
            Run(Mailbox(@"contoso\alice", Server, alice, Entry(At(0), "Copy"), Entry(At(1), "FolderBind"), Entry(DateTime.Now.AddHours(-7), "Copy")),
                Mailbox(@"contoso\bob", Server, bob, Entry(At(2), "SendAs"), Entry(At(3), "Create")),
                Mailbox(@"contoso\carol", "EXCH02", Guid.NewGuid(), Entry(At(4), "MessageBind")));

            var expected = new (string Name, string Lines)[]
            {
                (FileName(At(0), alice), "Action : Copy\r\nFrom Folder : \\Inbox\r\nSubject(s) Copied : Budget\r\nIn Folder : \\Archive"),
                (FileName(At(1), alice), "Action : FolderBind\r\nFolder Name : \\Inbox"),
                (FileName(At(2), bob), "Action : SendAs\r\nSubject of e-mail : Budget"),
                (FileName(At(3), bob), "Action : Create\r\nSubject : Budget\r\nIn Folder : \\Inbox"),
            };
            // Compares the sorted file names as sets, so any extra or missing file fails the test.
            Assert.Equal(expected.Select(e => e.Name).Order(), Directory.GetFiles(EventFolder).Select(Path.GetFileName).Order());
            // expected[i] was built at minute i, so At(i) gives each file's time.
            for (int i = 0; i < expected.Length; i++)
            {
                string text = ReadEvent(expected[i].Name);
                Assert.StartsWith("Action Performed by : Bob Delegate\r\nAction Performed on : Alice\r\n" + expected[i].Lines + "\r\nLogon Type : Delegate\r\n", text);
                Assert.Contains("\r\nExchange Server Name : localhost\r\nClient IP Address : 192.0.2.10\r\nTime of action : " + At(i).ToString("yyyy-MM-dd HH:mm:ss"), text);
            }
        }

        [Fact]
        public void EachBranchWritesItsOwnLinesAndEventsAtTheSameTimeGetTheSecondName()
        {
            // Each case gives the audit fields, the lines that must appear one after another, and
            // a label that must not appear at all. In case two, an empty but non-null subject
            // gives way to the subjects list. In the third HardDelete case there is no space
            // before the colon, and Logon Type follows straight after.
            var cases = new (string Operation, string? Subject, string? Subjects, string Folders, string Lines, string? Absent)[]
            {
                ("Copy", null, null, Folders, "Folder(s) Copied : \\Drafts", "Subject(s)"),
                ("Copy", "", "Budget; Plan", Folders, "Subject(s) Copied : Budget; Plan\r\nFolder(s) Copied : \\Drafts", null),
                ("Copy", "Budget", null, "", "Subject(s) Copied : Budget\r\nIn Folder : \\Archive", "Folder(s)"),
                ("Move", null, null, Folders, "From Folder : \\Inbox\r\nFolder(s) Moved : \\Drafts\r\nTo folder : \\Archive", "Subject(s)"),
                ("Move", "Budget", null, Folders, "Subject(s) Moved : Budget\r\nFolder(s) Moved : \\Drafts", null),
                ("Move", "Budget", null, "", "Subject(s) Moved : Budget\r\nFrom Folder : \\Inbox", "Folder(s)"),
                ("HardDelete", null, null, Folders, "Folder(s) Deleted : \\Drafts\r\nFrom Folder : \\Inbox", "Subject(s)"),
                ("HardDelete", "Budget", null, Folders, "Subject(s) Deleted : Budget\r\nFolder(s) Deleted : \\Drafts", null),
                ("HardDelete", "Budget", null, "", "Subject(s) Deleted: Budget\r\nLogon Type", "Folder(s)"),
                ("SoftDelete", null, null, Folders, "From Folder : \\Inbox\r\nFolder(s) Deleted : \\Drafts", "Subject(s)"),
                ("SoftDelete", "Budget", null, Folders, "Subject(s) Deleted : Budget\r\nFolder(s) Deleted : \\Drafts", null),
                ("SoftDelete", "Budget", null, "", "Subject(s) Deleted : Budget\r\nFrom Folder : \\Inbox", "Folder(s)"),
                ("MoveToDeletedItems", null, null, Folders, "Folder(s) Moved : \\Drafts", "Subject(s)"),
                ("MoveToDeletedItems", "Budget", null, Folders, "Subject(s) Moved : Budget\r\nFolder(s) Deleted : \\Drafts", null),
                ("MoveToDeletedItems", "Budget", null, "", "Subject(s) Moved : Budget\r\nFrom Folder : \\Inbox", "Folder(s)"),
            };
            Guid guid = Guid.NewGuid();
            // With 15 cases, unlisted lands at minute 15 and twice at minute 16.
            DateTime unlisted = At(cases.Length), twice = At(cases.Length + 1);
            var entries = cases.Select((c, i) => Entry(At(i), c.Operation, c.Subject, c.Subjects, c.Folders))
                .Append(Entry(unlisted, "MailboxLogin")).Append(Entry(twice, "Update")).Append(Entry(twice, "Update"));
            File.WriteAllText(CredPath, "contoso\\admin\r\nP@ssw0rd\r\n", Encoding.Unicode);
            Run(Mailbox(@"contoso\alice", Server, guid, entries.ToArray()));

            for (int i = 0; i < cases.Length; i++)
            {
                string text = ReadEvent(FileName(At(i), guid));
                // The CRLF on both sides makes the whole line match, so "Move" cannot match inside
                // "MoveToDeletedItems".
                Assert.Contains("\r\nAction : " + cases[i].Operation + "\r\n", text);
                Assert.Contains("\r\n" + cases[i].Lines, text);
                if (cases[i].Absent != null)
                    Assert.DoesNotContain(cases[i].Absent!, text);
            }
            // A MailboxLogin entry produces no file.
            Assert.False(File.Exists(Path.Combine(EventFolder, FileName(unlisted, guid))));
            Assert.True(File.Exists(Path.Combine(EventFolder, FileName(twice, guid))));
            // The second Update at the same time gets the separator wrapped in underscores and a
            // new GUID after it, while the first keeps the plain name.
            string second = Assert.Single(Directory.GetFiles(EventFolder, $"{twice.ToFileTime()}_(_IXDELOR_SEP_)_*.txt"));
            Assert.True(Guid.TryParse(Path.GetFileNameWithoutExtension(second).Split("_(_IXDELOR_SEP_)_")[1], out _));
            // 15 case files plus the two Update files, which confirms that no other file was
            // written.
            Assert.Equal(cases.Length + 2, Directory.GetFiles(EventFolder).Length);
        }
    }
}
