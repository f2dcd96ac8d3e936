// Stand-in for the maker's XML object file helper (Belvofen.XmlObjectFile): saves and loads an
// object as XML with XmlSerializer.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace Belvofen
{
    public class XmlObjectFile
    {
        public static bool Save<T>(string sPath, T obj)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(sPath))
                    new XmlSerializer(typeof(T)).Serialize(sw, obj);
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError("XmlObjectFile.Save: " + ex.Message);
                return false;
            }
        }

        public static bool Load<T>(string sPath, ref T obj)
        {
            try
            {
                using (StreamReader sr = new StreamReader(sPath))
                    obj = (T)new XmlSerializer(typeof(T)).Deserialize(sr);
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError("XmlObjectFile.Load: " + ex.Message);
                return false;
            }
        }
    }
}
