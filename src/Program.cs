/*
 * Times five database and XML operations 501 times each and writes the timings for each pass to
 * XML files on the C: drive. Main prints the Stopwatch settings and then runs each Gather method
 * in turn. Each Gather method builds a DataSet with one table of Pass and Value columns, fills one
 * row per pass from a timing method, and writes the DataSet to XML. The timing methods use the
 * shared strConnection and return elapsed Stopwatch ticks divided by 100.
 * GatherDataADOInsertDirect must run before GatherDataXmlReading, because the XML step reads the
 * file it writes.
 */
using System;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data;
using System.Xml.XPath;
namespace RetrieveUsingADO
{
    class Program
    {
        // The one connection setting: ADVENTUREWORKS_CONNECTION, or else the AdventureWorks server below.
        static readonly string strConnection = Environment.GetEnvironmentVariable("ADVENTUREWORKS_CONNECTION")
            ?? "Server=dbserver.example\\SQL2005;Database=AdventureWorks;user id=sa;password=YOUR_PASSWORD;Connection timeout = 5 ;Pooling='false';";
        static void Main(string[] args)
        {
            // The settings are printed first so each Value can be read as a duration. With a
            // frequency of 10,000,000 one tick is 100 ns, so a Value of 50 means 5,000 ticks, or
            // 500 microseconds.
            displaySettings();
            Console.WriteLine("Executing GatherDataADORead");
            GatherDataADORead();
            Console.WriteLine("Executing GatherDataADOInsert");
            GatherDataADOInsert();
            Console.WriteLine("Executing GatherDataADOInsertDirect");
            GatherDataADOInsertDirect();
            Console.WriteLine("Executing GatherDataXmlReading");
            GatherDataXmlReading();
            Console.WriteLine("Executing GatherDataADODataSetQuery");
            GatherDataADODataSetQuery();
            Console.WriteLine("Files created ");
        }
        public static void GatherDataADOInsert()
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable("ADOInsert");
            // Value is Int64 to match the long returned by the timing methods.
            dt.Columns.Add(new DataColumn("Pass", Type.GetType("System.Int32")));
            dt.Columns.Add(new DataColumn("Value", Type.GetType("System.Int64")));
            ds.Tables.Add(dt);
            DataRow dr;
            // The bound is inclusive, so there are 501 rows, with Pass running from 0 to 500.
            for (int i = 0; i <= 500; i++)
            {
                dr = dt.NewRow();
                dr[0] = i;
                // ADOInserting runs the stored procedure once per pass, so a full run calls it 501
                // times.
                dr[1] = ADOInserting();
                dt.Rows.Add(dr);
            }
            // WriteXml replaces any file already at this path, so each run keeps only the latest
            // timings.
            ds.WriteXml(@"c:\ADOInsert.xml");
        }
        public static void GatherDataADORead()
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable("ADORead");
            dt.Columns.Add(new DataColumn("Pass", Type.GetType("System.Int32")));
            dt.Columns.Add(new DataColumn("Value", Type.GetType("System.Int64")));
            ds.Tables.Add(dt);
            DataRow dr;
            for (int i = 0; i <= 500; i++)
            {
                dr = dt.NewRow();
                dr[0] = i;
                dr[1] = ADOReading();
                dt.Rows.Add(dr);
            }
            ds.WriteXml(@"c:\ADORead.xml");
        }           
        public static void GatherDataADOInsertDirect()
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable("ADOInsertDirect");
            dt.Columns.Add(new DataColumn("Pass", Type.GetType("System.Int32")));
            dt.Columns.Add(new DataColumn("Value", Type.GetType("System.Int64")));
            ds.Tables.Add(dt);
            DataRow dr;
            for (int i = 0; i <= 500; i++)
            {
                dr = dt.NewRow();
                dr[0] = i;
                dr[1] = ADOInsertingDirect();
                dt.Rows.Add(dr);
            }
            // The DataSet keeps its default name, so the file has a NewDataSet root with one
            // ADOInsertDirect element per row, each holding Pass and Value children; the XPath in
            // xmlReading depends on this shape.
            ds.WriteXml(@"c:\ADOInsertDirect.xml");
        }
        public static void GatherDataXmlReading()
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable("csharpxmlReading");
            dt.Columns.Add(new DataColumn("Pass", Type.GetType("System.Int32")));
            dt.Columns.Add(new DataColumn("Value", Type.GetType("System.Int64")));
            ds.Tables.Add(dt);
            DataRow dr;
            for (int i = 0; i <= 500; i++)
            {
                dr = dt.NewRow();
                dr[0] = i;
                dr[1] = xmlReading();
                dt.Rows.Add(dr);
            }
            ds.WriteXml(@"c:\csharpxmlReading.xml");
        }
        public static void GatherDataADODataSetQuery()
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable("ADODataSetQuery");
            dt.Columns.Add(new DataColumn("Pass", Type.GetType("System.Int32")));
            dt.Columns.Add(new DataColumn("Value", Type.GetType("System.Int64")));
            ds.Tables.Add(dt);
            DataRow dr;
            for (int i = 0; i <= 500; i++)
            {
                dr = dt.NewRow();
                dr[0] = i;
                dr[1] = ADODataSetQuery();
                dt.Rows.Add(dr);
                // This is the only Gather loop that prints its progress after each pass.
                Console.WriteLine(" Passs {0} Over ", i);
            }
            ds.WriteXml(@"c:\ADODataSetQuery.xml");
        }
        /// <summary>
        /// The stopwatch starts before the connection is built, so the time covers opening,
        /// querying, reading every row and closing. With Pooling='false' in the default string,
        /// each open is a fresh login.
        /// </summary>
        static Int64 ADOReading()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            SqlConnection conn;
            conn = new SqlConnection(strConnection); 
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                // On a failed open, the method shows the message, waits for Enter and returns -1.
                // That -1 is stored as the Value for the pass, and the loop goes on.
                Console.WriteLine(ex.Message);
                Console.ReadLine();
                return -1;
            }
            SqlCommand cmd = new SqlCommand("select * from sales.customer", conn);
            SqlDataReader dr = cmd.ExecuteReader();
            double total = 0;
            while (dr.Read())
            {
                // Adding up the first column makes the reader fetch every row. The total is never
                // returned and serves only to consume the data.
                total += Convert.ToDouble(dr[0]);
            }
            dr.Close();
            cmd.Dispose();
            conn.Close();
            sw.Stop();
            // This is integer division, so the result is truncated: 12,345 ticks gives 123.
            return (sw.ElapsedTicks / 100);
        }
        static Int64 ADOInserting()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            SqlConnection conn;
            conn = new SqlConnection(strConnection);
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.ReadLine();
                return -1;
            }
            SqlCommand cmd = new SqlCommand("Sales.uspInsertIntoCustomer", conn);
            // StoredProcedure makes the command text a procedure name; no parameters are added.
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.ExecuteNonQuery();
            cmd.Dispose();
            conn.Close();
            sw.Stop();
            return (sw.ElapsedTicks / 100);
        }
        static Int64 ADOInsertingDirect()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            SqlConnection conn;
            conn = new SqlConnection(strConnection);
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.ReadLine();
                return -1;
            }
            // Each pass adds one customer row with TerritoryID 10 and CustomerType 'I', so a full
            // run adds 501 rows.
            SqlCommand cmd = new SqlCommand("insert into sales.customer(TerritoryID , CustomerType) values(10,'I')", conn);
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
            cmd.Dispose();
            conn.Close();
            sw.Stop();
            return (sw.ElapsedTicks / 100);
        }
        static Int64 xmlReading()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            XPathNavigator nav;
            // This reads the file that GatherDataADOInsertDirect writes just before this step.
            XPathDocument docNav = new XPathDocument(@"c:\ADOInsertDirect.xml");
            // The file is loaded inside the timed span, so parsing time counts toward each result.
            nav = docNav.CreateNavigator();
            XPathNodeIterator tableIter;
            // This selects the Pass elements whose value is above 250. With passes 0 to 500 that
            // is 251 through 500, which is 250 nodes.
            string exp = "/NewDataSet/ADOInsertDirect/Pass[../Pass>250]";

            tableIter = nav.Select(exp);
            int sum = 0;

            while (tableIter.MoveNext())
            {
                // ValueAsInt parses each node's text. The sum comes to 251 + ... + 500 = 93,875,
                // which fits in an int.
                sum += tableIter.Current.ValueAsInt;
            }
            sw.Stop();
            return (sw.ElapsedTicks / 100);
        }
        static Int64 ADODataSetQuery()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // When given a connection string, the adapter opens and closes its own connection
            // inside Fill. There is no -1 path here, so a failed connection throws out of Fill and
            // stops the loop.
            SqlDataAdapter da = new SqlDataAdapter("select * from sales.customer", strConnection);
            da.TableMappings.Add("sales.customer", "customer");
            DataSet ds = new DataSet();
            da.Fill(ds);
            // The filter runs in memory on the table Fill created, not on the server, so every
            // customer row is still transferred.
            DataRow[] drs = ds.Tables[0].Select("CustomerID > 250");
            double total = 0;
            foreach (DataRow r in drs)
            {
                total += Convert.ToDouble(r[0]);
            }
            sw.Stop();
            return (sw.ElapsedTicks / 100);
        }
        static void displaySettings()
        {
            // The IsHighResolution property of Stopwatch indicates whether 
            // the timer is based on a high-resolution performance counter, 
            // or whether it is based on the DateTime class.
            if (Stopwatch.IsHighResolution)
            {
                Console.WriteLine("Operations timed using the system's high-resolution performance counter.");
            }
            else
            {
                Console.WriteLine("Operations timed using the DateTime class.");
            }

            // The Frequency property returns the number of ticks 
            // in one second, if using a high-resolution performance counter. 
            // If the Stopwatch class uses the DateTime class for timing, 
            // Frequency always equals 10,000,000, because DateTime.Ticks 
            // represents units of 100 nanoseconds.
            long frequency = Stopwatch.Frequency;
            Console.WriteLine("  Timer frequency in ticks per second = {0}", frequency);
            // Each tick of the timer is of a tiny increment. The magnitude of the 
            // increment is determined by dividing the number 1,000,000,000 (the number
            // of nanoseconds in a second) by the timer frequency.
            long nanosecPerTick = (1000L * 1000L * 1000L) / frequency;
            Console.WriteLine("  Timer is accurate within {0} nanoseconds", nanosecPerTick);
        }
    }
}
