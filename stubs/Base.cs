// Stand-in for the maker's base library (IES.Base): the connection data of a repository, XML
// helpers over XmlSerializer and a zip file container for export and import.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace IES.Base
{
    public class basic_conn_data
    {
        public string identifier;
        public bool compress;
        public bool encrypt;
        public string data_seed;
        public string subscription_id;
        public string base_route;
        public string route;
        public string user;
        public string password;
        public string client_info_option;
        public string client_info_location;
        public string client_info_subject;
    }

    public static class BaseHelper
    {
        public static object Deserialize(string xml, Type type)
        {
            using (var reader = new StringReader(xml))
                return new XmlSerializer(type).Deserialize(reader);
        }

        public static XmlDocument Serialize(object data, bool withNamespaces)
        {
            var namespaces = new XmlSerializerNamespaces();
            if (!withNamespaces)
                namespaces.Add("", "");
            var document = new XmlDocument();
            using (var writer = document.CreateNavigator().AppendChild())
                new XmlSerializer(data.GetType()).Serialize(writer, data, namespaces);
            return document;
        }
    }

    public class ProjectZipContainer : IDisposable
    {
        private readonly ZipArchive archive;

        public ProjectZipContainer(string fileName, bool openExisting)
        {
            archive = openExisting
                ? new ZipArchive(File.OpenRead(fileName), ZipArchiveMode.Read)
                : new ZipArchive(File.Create(fileName), ZipArchiveMode.Create);
        }

        public Stream GetItemStream(string name)
        {
            return archive.Mode == ZipArchiveMode.Read ? archive.GetEntry(name).Open() : archive.CreateEntry(name).Open();
        }

        public List<string> GetItemNames()
        {
            return archive.Entries.Select(e => e.FullName).ToList();
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}

namespace CsaBigData
{
    public interface IKeyValue
    {
        string Key { get; set; }
        byte[] Value { get; set; }
    }
}
