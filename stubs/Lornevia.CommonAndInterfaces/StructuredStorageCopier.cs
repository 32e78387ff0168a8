// Stand-in for the maker's COM server Lornevia.RegistryParamStg: the copier that Reg2Xml creates by
// its ProgID, copying the values and sub-storages of one ParamStg tree into another.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;
using Lornevia.CommonAndInterfaces.Utility;

namespace Lornevia.RegistryParamStg
{
    [ComVisible(true), ProgId("Lornevia.RegistryParamStg.StructuredStorageCopier")]
    public class StructuredStorageCopier : IStructuredStorageCopier
    {
        public void CopyStorage(object pIUnkSource, object pIUnkDestination)
        {
            Copy((ParamStgNode)pIUnkSource, (ParamStgNode)pIUnkDestination);
        }

        private static void Copy(ParamStgNode source, ParamStgNode destination)
        {
            foreach (KeyValuePair<string, string> value in source.Values)
                destination.Values[value.Key] = value.Value;
            foreach (ParamStgNode child in source.Children)
                Copy(child, destination.FindOrAdd(child.Name));
        }
    }
}
