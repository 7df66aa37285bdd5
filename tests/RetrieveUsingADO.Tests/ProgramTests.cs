/*
 * Runs the built program once against a local Python server and checks what it prints, the XML
 * timing files it writes and the change in the customer count. ProgramRun starts that server,
 * waits until its port accepts connections, counts customers, runs the program, and then counts
 * them again. Through IClassFixture, every test in ProgramTests shares that single run, and
 * Dispose kills the server and deletes the working directory. One test instead points the program
 * at a listener that drops each connection.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace RetrieveUsingADO.Tests
{
    // One run of the built program against the stand-in for SQL Server (stubs/sqlserver.py).
    public class ProgramRun : IDisposable
    {
        readonly Process server;
        public readonly string Output, WorkingDirectory;
        public readonly int CustomersBefore, CustomersAfter;

        public ProgramRun()
        {
            int port = FreePort();
            string root = AppContext.BaseDirectory;
            // Walks up from the test binary directory until stubs/sqlserver.py is found. TrimEnd
            // matters because the directory ends in '/', so "/r/bin/Debug/" becomes "/r/bin/Debug"
            // and its parent is "/r/bin".
            while (!File.Exists(Path.Combine(root, "stubs", "sqlserver.py")))
                root = Path.GetDirectoryName(root.TrimEnd('/'))!;
            server = Process.Start(new ProcessStartInfo("python3", $"stubs/sqlserver.py {port} sql/Sales.uspInsertIntoCustomer.sql") { WorkingDirectory = root })!;
            // Polls every 100 ms. After 100 failed retries the filter is false, so the
            // SocketException escapes and the fixture fails.
            for (int tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
            string connection = Connection(port);
            // The counts are taken before and after the program, so their difference is exactly
            // what the program inserted.
            CustomersBefore = CountCustomers(connection);
            (Output, WorkingDirectory) = Run(connection);
            CustomersAfter = CountCustomers(connection);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port, which is read back after
            // Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Pooling is off so every Open makes a new connection, and a refused connection fails
        /// within the 5-second timeout.
        /// </summary>
        public static string Connection(int port) =>
            $"Server=tcp:127.0.0.1,{port};Database=AdventureWorks;user id=sa;password=x;Connection timeout = 5 ;Pooling='false';";

        static int CountCustomers(string connection)
        {
            using var conn = new SqlConnection(connection);
            conn.Open();
            return Convert.ToInt32(new SqlCommand("select count(*) from sales.customer", conn).ExecuteScalar());
        }

        // Runs the program as a user does, in a fresh working directory with no standard input.
        public static (string, string) Run(string connection)
        {
            // Each run gets its own directory, so timing files from one run never mix with
            // another's.
            string directory = Directory.CreateTempSubdirectory().FullName;
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RetrieveUsingADO.dll"))
                { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.Environment["ADVENTUREWORKS_CONNECTION"] = connection;
            using var program = Process.Start(info)!;
            // Closing standard input gives the program end of input, so a console read returns
            // instead of waiting.
            program.StandardInput.Close();
            // Output is read to the end before WaitForExit so that a full pipe cannot stall the
            // child.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return (output, directory);
        }

        public static XElement[] Timings(string directory, string step) =>
            XDocument.Load(Path.Combine(directory, $"c:\\{step}.xml")).Root!.Elements(step).ToArray();

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(WorkingDirectory, true);
        }
    }

    public class ProgramTests : IClassFixture<ProgramRun>
    {
        readonly ProgramRun run;

        public ProgramTests(ProgramRun run) => this.run = run;

        [Fact]
        public void PrintsTheTimerFrequency() =>
            Assert.Contains($"Timer frequency in ticks per second = {Stopwatch.Frequency}", run.Output);

        [Theory]
        [InlineData("ADORead")]
        [InlineData("ADOInsert")]
        [InlineData("ADOInsertDirect")]
        [InlineData("csharpxmlReading")]
        [InlineData("ADODataSetQuery")]
        public void EachStepWritesItsTimings(string step)
        {
            XElement[] rows = ProgramRun.Timings(run.WorkingDirectory, step);
            // Each step records passes 0 through 500, which is 501 rows in order.
            Assert.Equal(Enumerable.Range(0, 501), rows.Select(row => (int)row.Element("Pass")!));
            Assert.All(rows, row => Assert.True((long)row.Element("Value")! >= 0));
        }

        [Fact]
        public void TheDataSetQueryStepEndsTheRun() => Assert.Contains("Files created", run.Output);

        /// <summary>
        /// There are two insert steps of 501 passes each, giving 1002 new customers.
        /// </summary>
        [Fact]
        public void TheInsertStepsAddOneCustomerAPass() => Assert.Equal(run.CustomersBefore + 1002, run.CustomersAfter);

        [Fact]
        public void AConnectionThatFailsIsTimedAsMinusOne()
        {
            // This listener accepts and closes every connection at once, so opening a connection
            // to it fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                try { while (true) listener.AcceptTcpClient().Close(); }
                catch (SocketException) { }
            });
            string connection = ProgramRun.Connection(((IPEndPoint)listener.LocalEndpoint).Port);
            // The same failure is triggered directly first to learn the message the program should
            // print.
            var error = Assert.Throws<SqlException>(() => new SqlConnection(connection).Open());
            var (output, directory) = ProgramRun.Run(connection);
            listener.Stop();
            Assert.Contains(error.Message, output);
            XElement[] rows = ProgramRun.Timings(directory, "ADORead");
            Assert.Equal(501, rows.Length);
            Assert.All(rows, row => Assert.Equal(-1, (long)row.Element("Value")!));
            Directory.Delete(directory, true);
        }
    }
}
