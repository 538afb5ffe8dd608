/*
 * Command-line entry point: parses the /s, /t and /v switches, loads the source XML, runs the
 * Transformer over it in memory and saves the changed document to the target path only if the
 * transformations report success. Any exception is caught and printed, with the full exception
 * text added in verbose mode.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Runtime;
using EESingleServerConversion.Properties;

namespace EESingleServerConversion
{
    class Program
    {
        static void Main(string[] args)
        {
            string strUsage = "Usage: EESingleServerConversion.exe /s <source XML file> /t <target XML file> [/v]\n\n   /v     Run verbose.\n";
            string strSrcFile = "";
            string strTargetFile = "";
            bool fIsVerbose = false;

            try
            {
                // Exactly four or five arguments are accepted, two switch/value pairs plus an
                // optional /v; any other count prints usage, with an extra prompt unless the first
                // argument is /? or -?.
                if (args.Length != 4 && args.Length != 5)
                {
                    if (args.Length < 1 || (!args[0].Equals("/?") && !args[0].Equals("-?")))
                    {
                        Console.WriteLine("Please run the tool according to the syntax below.\n" + strUsage);
                    }
                    else
                    {
                        Console.WriteLine(strUsage);
                    }
                    return;
                }
                //Loop through the arguments:
                for (int arg = 0; arg < args.Length; arg++)
                {
                    if (args[arg].Equals("/s"))
                    {
                        // Guards against /s as the last argument, where there is no value after it
                        // to take.
                        if (arg == args.Length - 1)
                        {
                            Console.WriteLine("Please supply a source XML file.\n" + strUsage);
                            return;
                        }
                        // The pre-increment consumes the value, so the loop does not treat the
                        // file name as a switch.
                        strSrcFile = args[++arg];
                    }
                    else if (args[arg].Equals("/t"))
                    {
                        if (arg == args.Length - 1)
                        {
                            Console.WriteLine("Please supply a target XML file.\n" + strUsage);
                            return;
                        }
                        strTargetFile = args[++arg];
                    }
                    else if (args[arg].Equals("/v"))
                    {
                        fIsVerbose = true;
                    }
                    else
                    {
                        Console.WriteLine("Illegal parameter '{0}'.\n" + strUsage, args[arg]);
                        return;
                    }
                }

                // The same document object is transformed in place and then saved, so the loaded
                // source and the written output are one DOM.
                XmlDocument srcDocument = new XmlDocument();

                srcDocument.Load(strSrcFile);
                Transformer t = new Transformer();

                t.Init(srcDocument, fIsVerbose);
                // A false result means validation rejected the file and has already printed why,
                // so nothing is written.
                if (!t.ExecuteTransformations())
                {
                    return;
                }

                srcDocument.Save(strTargetFile);
                Console.WriteLine("The operation completed successfully.\n");
            }
            catch (Exception e)
            {
                // Load, parse and transformation failures all land here; when the failure comes
                // before Save the target file is not written.
                Console.WriteLine("The operation did not complete successfully.\nError: \n{0}\n\n", e.Message);
                if (fIsVerbose)
                {
                    Console.WriteLine("Error details: \n{0}\n\n", e.ToString());
                }
            }
            return;
        }
    }
}
