/*
 * Updates one connection string in a web application configuration file from the command line.
 * Main checks the arguments and, for the "-web.config" switch, passes the file path and new value
 * to UpdateWebConfig with the fixed name "LocalSqlServer". UpdateWebConfig clears the read-only
 * attribute, replaces the matching add element's connectionString attribute, then rewrites the
 * file. Each stage prints the exception message and returns false on failure, so later stages run
 * only after earlier ones succeed.
 */
using System;
using System.Xml;
using System.IO;

namespace TelroNo
{
    class Program
    {
        static int Main(string[] args)
        {
            // With fewer than three arguments, the banner is printed and -1 returned; any other
            // switch falls through to return 0 unchanged.
            if (args == null || args.Length < 3)
            {
                Console.WriteLine("TelroNo - Copyright 2011 MiraTec");
                return -1;
            }

            if (args[0] == "-web.config" && args[1] != null)
            {
                if(UpdateWebConfig(args[1], "LocalSqlServer", args[2]))
                    Console.WriteLine("Web.Config updated");
                else
                    Console.WriteLine("Web.Config not updated");
            }

            // Returns 0 whether or not the update succeeded; the outcome appears only on the
            // console.
            return 0;
        }

        public static bool UpdateWebConfig(string webConfig, string sConnectionStringName, string sConnectionStringNew)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Stops Load from resolving external resources such as a referenced DTD.
            xmlDoc.XmlResolver = null;
           
            //--------------------------------------
            // ENSURE WEB.CONFIG IS V/RW
            //--------------------------------------
            try
            {
                FileInfo fileInfo = new FileInfo(webConfig);
                // Setting Normal replaces all attributes, clearing read-only along with flags such
                // as hidden.
                if (fileInfo.IsReadOnly)
                    File.SetAttributes(webConfig, FileAttributes.Normal);

                fileInfo = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
           
            //---------------------------------------
            // FETCH ELEMENT AND UPDATE ATTRIBUTE
            //---------------------------------------
            XmlNamespaceManager xmlNSMgr;
            XmlNode connectionStrings;
            XmlNode connectionString;
            try
            {
                xmlDoc.Load(webConfig);

                //
                // NEEDED WHEN MODIFYING A WEB.CONFIG FILE WITH NAMESPACE
                //
                xmlNSMgr = new XmlNamespaceManager(xmlDoc.NameTable);
                // Without this prefix XPath cannot match elements in the default namespace; a file
                // lacking it yields null, so the next lookup throws.
                xmlNSMgr.AddNamespace("x", "http://schemas.microsoft.com/.NetConfiguration/v2.0");
                connectionStrings = xmlDoc.SelectSingleNode("/x:configuration/x:connectionStrings", xmlNSMgr);
                connectionString = connectionStrings.SelectSingleNode("x:add[@name='" + sConnectionStringName + "']", xmlNSMgr);
                connectionString.Attributes["connectionString"].Value = sConnectionStringNew;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
           
            //--------------------------------------
            // SAVE  
            //--------------------------------------
            try
            {
                // Disposed when the block ends, so the file is released even when writing fails.
                using XmlTextWriter xmlWriter = new XmlTextWriter(webConfig, null);
                // The whole document is rewritten, so the original layout becomes indented output.
                xmlWriter.Formatting = Formatting.Indented;
                xmlDoc.WriteTo(xmlWriter);
                xmlWriter.Flush();
                xmlWriter.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }

            xmlDoc = null; 

            return true;
        }
    }
}
