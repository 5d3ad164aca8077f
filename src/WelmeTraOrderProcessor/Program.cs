/*
 * Runs one pass of an order import: it takes .xml files from a configured drop folder, moves them
 * into a processing subfolder, posts each one to a remote business-object service, and files it
 * under a success or failure subfolder with the service's reply beside it. Settings come from app
 * settings through SysproConfig.Load, and every subfolder is derived from the drop folder. Each
 * order gets its own logon, post and logoff. Orders whose text holds "CustomField-" get a second
 * post that attaches those fields to the created sales order. Progress and errors go to a
 * size-capped log file, and a named mutex keeps a second copy from running.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SYSPROWCFServicesClientLibrary40;

namespace WelmeTra
{
    internal class Program
    {
        private const long MaxLogFileSize = 5242880; // 5MB in bytes
        private static readonly string LogFilePath = @"C:\WelmeTraOrderProcessor.log";

        private static void Main(string[] args)
        {
            // One instance at a time
            using (var mutex = new System.Threading.Mutex(false, "WelmeTraOrderProcessor_Mutex"))
            {
                // Waits up to five seconds for the named mutex; if another process holds it, this
                // run logs and exits without touching any folder.
                if (!mutex.WaitOne(TimeSpan.FromSeconds(5), false))
                {
                    Log("Another instance of the application is already running.");
                    return;
                }
                if (args.Length != 0)
                {
                    Log("This application must be run without arguments.");
                    return;
                }

                // Load reads the parameters file at once, so a missing or unreadable parameters
                // file throws here, before any folder is created, and ends the run uncaught.
                var config = SysproConfig.Load();

                // Ensure folders exist
                Directory.CreateDirectory(config.OrderFilesFolder);
                // CreateDirectory does nothing for a folder that already exists, so these calls
                // can repeat on every run.
                Directory.CreateDirectory(config.ProcessingOrdersFolder);
                Directory.CreateDirectory(config.SuccessfulOrdersFolder);
                Directory.CreateDirectory(config.FailedOrdersFolder);
                Directory.CreateDirectory(config.SuccessfulCustomFieldsFolder);
                Directory.CreateDirectory(config.FailedCustomFieldsFolder);

                // Pick up all new .xml order files
                var xmlFiles = Directory.GetFiles(config.OrderFilesFolder, "*.xml");
                // When the drop folder holds no .xml files the run ends here, so files left in the
                // processing folder by an earlier run wait until a new drop file arrives.
                if (xmlFiles.Length != 0)
                {
                    foreach (var file in xmlFiles)
                    {
                        var dest = Path.Combine(config.ProcessingOrdersFolder, Path.GetFileName(file));
                        try
                        {
                            // A name already present in processing is left in the drop folder
                            // rather than overwritten, and the copy already in processing is
                            // handled below.
                            if (!File.Exists(dest))
                            {
                                File.Move(file, dest);
                                Log("Moved file to processing folder: " + dest);
                            }
                            else
                            {
                                Log("File already exists in processing folder, skipping: " + dest);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("Error moving file " + file + " to processing: " + ex.Message);
                        }
                    }

                    // Lists the processing folder afresh, so this pass also handles files left
                    // there by earlier runs, including ones whose names blocked a move above.
                    var toProcess = Directory.GetFiles(config.ProcessingOrdersFolder, "*.xml");
                    if (toProcess.Length == 0)
                    {
                        Log("No order files found at " + config.ProcessingOrdersFolder);
                        return;
                    }

                    foreach (var orderFile in toProcess)
                    {
                        // An exception from one order is caught here, so the remaining files are
                        // still processed.
                        try
                        {
                            ProcessOrderFile(orderFile, config);
                        }
                        catch (Exception ex)
                        {
                            Log("Failed to process " + orderFile + ": " + ex.Message);
                            try
                            {
                                var fileName = Path.GetFileName(orderFile);
                                var destFailed = Path.Combine(config.FailedOrdersFolder, fileName);
                                // The error text is written beside the moved order with
                                // "Error.txt" appended to the full name, e.g. order1.xml gets
                                // order1.xmlError.txt.
                                MoveFileWithLog(orderFile, destFailed);
                                File.WriteAllText(Path.Combine(config.FailedOrdersFolder, fileName + "Error.txt"), ex.ToString());
                            }
                            catch (Exception exx)
                            {
                                Log("Failed to move " + orderFile + " to failed folder after error: " + exx.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new client for each order, so logon state is never shared between files.
        /// </summary>
        private static void ProcessOrderFile(string filePath, SysproConfig config)
        {
            Log("Processing: " + filePath);
            var fileName = Path.GetFileName(filePath);
            var orderXml = File.ReadAllText(filePath);

            var client = new SYSPROWCFServicesPrimitiveClient(config.BaseAddress, SYSPROWCFBinding.Soap11);
            string userId = null;
            string resultsXml;

            try
            {
                // userId stays null until Logon returns, which lets the finally block skip Logoff
                // when logon itself failed.
                userId = client.Logon(config.OperatorName, config.OperatorPassword, config.CompanyKey, config.CompanyPassword);

                Log("\nOrder XML being submitted: \n " + orderXml);

                // The order text is sent unchanged with the configured business object and
                // parameters. Parse throws on a reply that is not XML; Main catches that and moves
                // the order to the failed folder.
                resultsXml = client.TransactionPost(userId, config.BusinessObject, config.Parameters, orderXml);
                var resultDoc = XDocument.Parse(resultsXml);

                Log(string.Format("\nResult XML received back from Syspro after POST: \n {0}", resultDoc));

                bool success = EvaluateOrderSuccess(orderXml, resultDoc, client.ThrowExceptions);

                if (success)
                {
                    Log("Order creation successful - moving the order to the successful import folder.");
                    MoveFileWithLog(filePath, Path.Combine(config.SuccessfulOrdersFolder, fileName));
                    // The raw reply is saved as the order's file name plus "Results.txt", next to
                    // the moved order.
                    File.WriteAllText(Path.Combine(config.SuccessfulOrdersFolder, fileName + "Results.txt"), resultsXml);

                    // The custom-field post runs only after the order has been moved to the
                    // successful folder, so a failure there never moves the order to the failed
                    // folder.
                    if (orderXml.Contains("CustomField-"))
                    {
                        TryPostCustomFields(orderXml, resultDoc, client, userId, fileName, config);
                    }
                }
                else
                {
                    Log("Order creation failed - moving the order to the failed import folder.");
                    MoveFileWithLog(filePath, Path.Combine(config.FailedOrdersFolder, fileName));
                    File.WriteAllText(Path.Combine(config.FailedOrdersFolder, fileName + "Error.txt"), resultsXml);
                }
            }
            finally
            {
                if (userId != null)
                {
                    client.Logoff(userId);
                }
                client.Close();
            }
        }

        /// <summary>
        /// Orders with custom fields count as created when the reply's first SalesOrder element has
        /// non-empty text. Other orders count as created when the reply, as text, contains "Error"
        /// nowhere, whether in element names or values.
        /// </summary>
        private static bool EvaluateOrderSuccess(string orderXml, XDocument resultXml, bool throwExceptions)
        {
            if (orderXml.Contains("CustomField-"))
            {
                var sOnum = resultXml.Descendants("SalesOrder").FirstOrDefault()?.Value;
                return !string.IsNullOrEmpty(sOnum);
            }
            else
            {
                return !resultXml.ToString().Contains("Error");
            }
        }

        /// <summary>
        /// Builds a second request from the order's CustomField- elements and posts it against the
        /// sales order number from the first reply. Every failure here, including the
        /// invalid-record check, is caught and written to the failed custom fields folder as the
        /// exception message. Nothing is rethrown to the caller.
        /// </summary>
        private static void TryPostCustomFields(string orderXml, XDocument resultXml, SYSPROWCFServicesPrimitiveClient client, string userID, string fileName, SysproConfig config)
        {
            Log("Attempting to add custom field data to the order.");

            var sOnum = resultXml.Descendants("SalesOrder").FirstOrDefault()?.Value;
            if (string.IsNullOrEmpty(sOnum)) return;

            // Each non-empty element whose local name starts with CustomField- becomes a field
            // named by the rest of the name; e.g. <CustomField-Colour>Red</CustomField-Colour>
            // yields <Colour>Red</Colour>.
            IEnumerable<XElement> customFieldEls =
                from el in XDocument.Parse(orderXml).Descendants()
                where el.Name.LocalName.StartsWith("CustomField-")
                where !string.IsNullOrEmpty(el.Value)
                select new XElement(el.Name.LocalName.Replace("CustomField-", string.Empty), el.Value);

            // The query is lazy: Any runs it here, and it runs again when the elements are placed
            // under Fields.
            if (!customFieldEls.Any()) return;

            var postCustomFormDoc = new XDocument(
                new XElement("PostCustomForm",
                    new XElement("Item",
                        new XElement("Key",
                            new XElement("FormType", "ORD"),
                            new XElement("KeyFields",
                                new XElement("SalesOrder", sOnum))),
                            new XElement("Fields", customFieldEls))));

            var postParametersDoc = new XDocument(
                new XElement("PostCustomForm",
                    new XElement("Parameters",
                        new XElement("Function", "A"),
                        new XElement("ValidateOnly", "N"),
                        new XElement("ApplyIfEntireDocumentValid", "N"))));

            try
            {
                var resultsXml = client.TransactionPost(userID, "COMTFM", postParametersDoc.ToString(), postCustomFormDoc.ToString());
                var xdoc = XDocument.Parse(resultsXml);
                // A reply without RecordsInvalid falls back to "1" and so counts as invalid.
                // Non-numeric text makes int.Parse throw, and the catch below records that as a
                // failure.
                int invalidCount = int.Parse(xdoc.Descendants("RecordsInvalid").FirstOrDefault()?.Value ?? "1");
                if (invalidCount == 0)
                {
                    File.WriteAllText(Path.Combine(config.SuccessfulCustomFieldsFolder, fileName + "Results.txt"), resultsXml);
                    Log("Custom fields successfully submitted.");
                }
                else
                {
                    Log("Custom fields post contained invalid records.");
                    // Thrown so that the catch below writes the failure file in the same way as
                    // for any other error.
                    throw new Exception("Custom fields post contained invalid records.");
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(config.FailedCustomFieldsFolder, fileName + "Error.txt"), ex.Message);
                Log("Custom fields submission failed.");
            }
        }

        /// <summary>
        /// Deletes any file already at the destination, so rerunning a file name overwrites the
        /// earlier result. The target folder is created first, so the move works even when that
        /// folder is missing.
        /// </summary>
        private static void MoveFileWithLog(string sourcePath, string destPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
            if (File.Exists(destPath)) File.Delete(destPath);
            File.Move(sourcePath, destPath);
        }

        /// <summary>
        /// Once the log passes MaxLogFileSize it is emptied before the next write rather than
        /// rotated, so earlier entries are lost. Any write failure is swallowed, so logging never
        /// stops processing.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    FileInfo logFileInfo = new FileInfo(LogFilePath);
                    if (logFileInfo.Length > MaxLogFileSize)
                    {
                        File.WriteAllText(LogFilePath, string.Empty);
                    }
                }

                using (StreamWriter writer = File.AppendText(LogFilePath))
                {
                    writer.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}");
                }
            }
            catch { }
        }
    }

    internal class SysproConfig
    {
        public string BaseAddress { get; set; }
        public string OperatorName { get; set; }
        public string OperatorPassword { get; set; }
        public string CompanyKey { get; set; }
        public string CompanyPassword { get; set; }
        public string OrderFilesFolder { get; set; }
        public string Parameters { get; set; }
        public string BusinessObject { get; set; }

        /// <summary>
        /// These folders are recomputed from OrderFilesFolder on every read. If that setting is
        /// missing, Path.Combine throws on the null path.
        /// </summary>
        public string SuccessfulOrdersFolder => Path.Combine(OrderFilesFolder, "SuccessfulOrderImports");
        public string FailedOrdersFolder => Path.Combine(OrderFilesFolder, "FailedOrderImports");
        public string SuccessfulCustomFieldsFolder => Path.Combine(OrderFilesFolder, "SuccessfulSqlImports");
        public string FailedCustomFieldsFolder => Path.Combine(OrderFilesFolder, "FailedSqlImports");
        public string ProcessingOrdersFolder => Path.Combine(OrderFilesFolder, "ProcessingOrderImports");

        /// <summary>
        /// AppSettings returns null for a missing key. Of all the settings, only the parameters
        /// file location is used here, to read that file's whole text.
        /// </summary>
        public static SysproConfig Load()
        {
            return new SysproConfig
            {
                BaseAddress = ConfigurationManager.AppSettings["SysproBaseAddress"],
                OperatorName = ConfigurationManager.AppSettings["SysproOperatorName"],
                OperatorPassword = ConfigurationManager.AppSettings["SysproOperatorPassword"],
                CompanyKey = ConfigurationManager.AppSettings["SysproCompanyKey"],
                CompanyPassword = ConfigurationManager.AppSettings["SysproCompanyPassword"],
                OrderFilesFolder = ConfigurationManager.AppSettings["SysproOrderFilesFolder"],
                Parameters = File.ReadAllText(ConfigurationManager.AppSettings["SysproParametersFileLocation"]),
                BusinessObject = ConfigurationManager.AppSettings["SysproBusinessObject"]
            };
        }
    }
}
