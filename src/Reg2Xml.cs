/*
 * Converts a parameter storage read from a registry path into a new XML parameter storage and
 * writes it to a file. Convert first checks both paths, then runs four steps in order, stopping at
 * the first failure with a message in result. The steps open the registry source, create an empty
 * XML storage, copy the source into it through a COM copier found by ProgID, and save it to the
 * file. Each step reports progress through the log passed to Convert, which is kept in a static
 * field that LogMessage reads.
 */
using System;
using Lornevia.CommonAndInterfaces.Utility;
using Interop = Lornevia.CommonAndInterfaces.Interop;

namespace Lornevia.ComponentManagement.ComponentManager
    {
    /// <summary>
    /// Class for conversion from Registry paramstg to XML paramstg.
    /// </summary>
    public class Reg2Xml
        {
        /// <summary>
        /// Static, so it is shared by every call of Convert. LogMessage writes nothing while it is
        /// null, which makes the progress log optional.
        /// </summary>
        private static IProgressLog pl;

        /// <summary>
        /// Converts Registry paramstg to XML paramstg.
        /// </summary>
        /// <param name="sourcePath">Registry root path to convert.</param>
        /// <param name="xmlFile">Output file name.</param>
        /// <param name="proglog">Progress log interface for trace messages.</param>
        /// <param name="result">Result string to give information about conversion result.</param>
        /// <returns>OK (true) or not OK (false).</returns>
        public static bool Convert(string sourcePath, string xmlFile, IProgressLog proglog, out string result)
            {
            // Stored before the checks so every step below can log, including the ones that fail.
            pl = proglog;

            // Null or empty paths are rejected before any storage is opened, and result names
            // which argument was missing.
            if (string.IsNullOrEmpty(sourcePath))
                {
                result = "Source registry path can't be empty";
                return false;
                }
            if (string.IsNullOrEmpty(xmlFile))
                {
                result = "Destiantion file path can't be empty";
                return false;
                }
            ParamStg source = GetSource(sourcePath);
            if (source == null)
                {
                result = "Aborted, GetSource failed";
                return false;
                }
            ParamStg destination = GetDestination();
            if (destination == null)
                {
                result = "Aborted, GetDestination failed";
                return false;
                }
            if (!CopyStorage(source, destination))
                {
                result = "Aborted, CopyStorage failed";
                return false;
                }
            if (!SaveToFile(destination, xmlFile))
                {
                result = "Aborted, SaveToFile failed";
                return false;
                }
            // result becomes "OK" only after all four steps have succeeded.
            result = "OK";
            pl = null;
            return true;
            }

        private static ParamStg GetSource(string sourcePath)
            {
            LogMessage("Opening registry storage...");
            // A null return is the only failure signal checked here; Convert turns it into an
            // abort.
            ParamStg source = ParamStg.OpenRegistryStg(sourcePath);
            if (source == null)
                LogMessage("Failed in ParamStg.OpenRegistryStg");
            else
                LogMessage("Opening registry storage finished");
            return source;
            }

        private static ParamStg GetDestination()
            {
            LogMessage("Opening Xml storage...");
            // Creates an empty XML storage whose root is named ApplicationConfiguration; it
            // becomes the root of the saved file.
            ParamStg destination = ParamStg.NewXMLStg("ApplicationConfiguration");
            if (destination == null)
                LogMessage("Failed in ParamStg.NewXMLStg");
            else
                LogMessage("Opening Xml storage finished");
            return destination;
            }

        private static bool SaveToFile(ParamStg destination, string path)
            {
            try
                {
                LogMessage("Save to file...");
                // Saving needs the XML-specific interface on the raw storage. If the raw object
                // lacks it, the save is reported as failed instead of throwing.
                Interop.StructuredParameterStorage.IXmlStructuredParameterStorage2 xml =
                destination.RAWSTG as Interop.StructuredParameterStorage.IXmlStructuredParameterStorage2;
                if (xml == null)
                    {
                    LogMessage("Save to file failed, no interface");
                    return false;
                    }
                string res;
                // The text returned in res is not examined, so success here means only that the
                // call did not throw.
                xml.SaveToXmlFileEx(path, null, out res);
                LogMessage("Save to file finished");
                return true;
                }
            catch (Exception e)
                {
                LogMessage("Save to file failed => " + e.Message);
                return false;
                }
            }

        private static bool CopyStorage(ParamStg source, ParamStg destination)
            {
            try
                {
                LogMessage("Copy storage...");
                // GetTypeFromProgID returns null when the ProgID is not registered, and this is
                // reported as a failure instead of throwing.
                Type t = Type.GetTypeFromProgID("Lornevia.RegistryParamStg.StructuredStorageCopier");
                if (t == null)
                    {
                    LogMessage("Failed to get type from progid for StructuredStorageCopier");
                    return false;
                    }
                object o = Activator.CreateInstance(t);
                Interop.StructuredParameterStorage.IStructuredStorageCopier copier =
                o as Interop.StructuredParameterStorage.IStructuredStorageCopier;
                if (copier == null)
                    {
                    LogMessage("Failed to create StructuredStorageCopier");
                    return false;
                    }
                // The copier works on the raw storages on both sides, filling the new XML storage
                // with the registry content.
                copier.CopyStorage(source.RAWSTG, destination.RAWSTG);
                LogMessage("Copy storage finished");
                return true;
                }
            catch (Exception e)
                {
                LogMessage("Copy storage failed =>" + e.Message);
                return false;
                }
            }

        private static void LogMessage(string message)
            {
            if (pl != null) pl.LogInfo(message);
            }
        }
    }
