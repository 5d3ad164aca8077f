using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace WelmeTra.Tests
{
    public class OrderProcessorTests : IDisposable
    {
        private static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own work folder and log
        /// and can't see another test's files.
        /// </summary>
        private readonly string workFolder = Path.Combine(Path.GetTempPath(), "WelmeTraTests", Guid.NewGuid().ToString("N"));

        public OrderProcessorTests()
        {
            Directory.CreateDirectory(Path.Combine(workFolder, "Orders"));
            // The program runs with the work folder as its working directory, so its parameters
            // file has to be there.
            File.Copy(Path.Combine(OutputFolder, "SORTOIParameters.xml"), Path.Combine(workFolder, "SORTOIParameters.xml"));
        }

        public void Dispose()
        {
            Directory.Delete(workFolder, true);
        }

        private string OrdersPath(string path)
        {
            return Path.Combine(workFolder, "Orders", path);
        }

        /// <summary>
        /// Path.Combine returns the second part alone when it is rooted; where "C:\" is not a root,
        /// the whole string becomes one file name inside the work folder.
        /// </summary>
        private string LogPath => Path.Combine(workFolder, @"C:\WelmeTraOrderProcessor.log");

        private void DropOrder(string fileName, string customer, string extraHeaderXml = "")
        {
            File.WriteAllText(OrdersPath(fileName),
                "<SalesOrders><Orders><OrderHeader><CustomerPoNumber>PO-" + fileName + "</CustomerPoNumber>" +
                (customer == null ? "" : "<Customer>" + customer + "</Customer>") + extraHeaderXml +
                "</OrderHeader><OrderDetails><StockLine><StockCode>A100</StockCode><OrderQty>1</OrderQty></StockLine></OrderDetails></Orders></SalesOrders>");
        }

        private void RunProgram(string arguments = "")
        {
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(OutputFolder, "WelmeTraOrderProcessor.exe") + "\" " + arguments)
            {
                WorkingDirectory = workFolder,
                UseShellExecute = false
            };
            using (var process = Process.Start(startInfo))
            {
                // Only the exit within 60 seconds is checked, not the exit code; the files the
                // program leaves behind decide the result.
                Assert.True(process.WaitForExit(60000), "the program did not end");
            }
        }

        [Fact]
        public void ImportFilesGoodOrdersAndFilesBadOne()
        {
            DropOrder("good1.xml", "0000001");
            DropOrder("good2.xml", "0000002");
            DropOrder("bad.xml", null);

            RunProgram();

            var salesOrder1 = XDocument.Load(OrdersPath("SuccessfulOrderImports/good1.xmlResults.txt")).Root.Element("Order").Element("SalesOrder").Value;
            var salesOrder2 = XDocument.Load(OrdersPath("SuccessfulOrderImports/good2.xmlResults.txt")).Root.Element("Order").Element("SalesOrder").Value;
            Assert.NotEqual(salesOrder1, salesOrder2);
            Assert.True(File.Exists(OrdersPath("SuccessfulOrderImports/good1.xml")));
            Assert.True(File.Exists(OrdersPath("SuccessfulOrderImports/good2.xml")));
            Assert.True(File.Exists(OrdersPath("FailedOrderImports/bad.xml")));
            Assert.Contains("ErrorDescription", File.ReadAllText(OrdersPath("FailedOrderImports/bad.xmlError.txt")));
            Assert.Empty(Directory.GetFiles(OrdersPath(""), "*.xml"));
            Assert.Empty(Directory.GetFiles(OrdersPath("ProcessingOrderImports"), "*.xml"));
        }

        [Fact]
        public void PostsCustomFieldsOfImportedOrder()
        {
            DropOrder("route.xml", "0000001", "<CustomField-Route>R1</CustomField-Route>");
            DropOrder("noCustomer.xml", null, "<CustomField-Route>R2</CustomField-Route>");

            RunProgram();

            Assert.True(File.Exists(OrdersPath("SuccessfulOrderImports/route.xml")));
            // Zero invalid records means the custom-form post used a sales order number that the
            // import had just created.
            Assert.Equal("0", XDocument.Load(OrdersPath("SuccessfulSqlImports/route.xmlResults.txt")).Root.Element("RecordsInvalid").Value);
            Assert.True(File.Exists(OrdersPath("FailedOrderImports/noCustomer.xml")));
            Assert.False(File.Exists(OrdersPath("SuccessfulSqlImports/noCustomer.xmlResults.txt")));
            Assert.Contains("Custom fields successfully submitted.", File.ReadAllText(LogPath));
        }

        [Fact]
        public void RefusesToRunWithArguments()
        {
            DropOrder("good1.xml", "0000001");

            RunProgram("now");

            // The order must still be in Orders, because the program stops before it picks up any
            // file.
            Assert.True(File.Exists(OrdersPath("good1.xml")));
            Assert.Contains("This application must be run without arguments.", File.ReadAllText(LogPath));
        }

        [Fact]
        public void EmptiesLogOver5MBBeforeLoggingEachStep()
        {
            // 5242881 characters is one more than 5 MB (5 × 1024 × 1024 = 5242880), so the log
            // starts just over the limit.
            File.WriteAllText(LogPath, new string('x', 5242881));
            DropOrder("good1.xml", "0000001");

            RunProgram();

            var log = File.ReadAllText(LogPath);
            // A short log shows that the old content was cleared rather than added to.
            Assert.True(log.Length < 10000);
            Assert.Contains("Processing: Orders/ProcessingOrderImports/good1.xml", log);
            Assert.Contains("Order creation successful", log);
        }
    }
}
