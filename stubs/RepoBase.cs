// Stand-in for the repository server's library (RepoBase): the request and answer types that travel
// as XML between http mode and the server, and the client that posts them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using IES.Base;

namespace RepoBase
{
    public class ClientCaller
    {
        /// <summary>POSTs the set as XML to the connection's route and returns the answer's body.</summary>
        public string SendParamSetRepository(basic_conn_data connection, RepositoryRequestSet paramSet)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                return client.UploadString(connection.route, BaseHelper.Serialize(paramSet, false).OuterXml);
            }
        }
    }

    public class RepositoryRequestSet
    {
        public repository_request request;
        public create_profile create_profile;
        public get_profile get_profile;
        public alter_profile alter_profile;
        public delete_profile delete_profile;
        public get_all_profile_ids get_all_profile_ids;
        public delete_temp_data delete_temp_data;
        public set_temp_data set_temp_data;
        public get_temp_data get_temp_data;
        public get_model_data get_model_data;
        public set_model_data set_model_data;
        public search_layout search_layout;
        public get_layouts get_layouts;
        public create_layout create_layout;
        public get_snapshot_info get_snapshot_info;
        public get_snapshot_data get_snapshot_data;
        public string raw_multipart_data;
    }

    public class repository_request
    {
        public string action_id;
        public string request_id;
    }

    public class create_profile
    {
        public string profile_id;
        public string profile_data;
    }

    public class alter_profile
    {
        public string profile_id;
        public string profile_data;
    }

    public class get_profile
    {
        public string profile_id;
    }

    public class delete_profile
    {
        public string profile_id;
    }

    public class get_all_profile_ids
    {
    }

    public class return_profile
    {
        public string profile_id;
        public string profile_data;
    }

    public class element
    {
        public string element_id;
        public string element_data;
    }

    public class set_temp_data
    {
        public string session_id;
        public List<element> element_set;
    }

    public class get_temp_data
    {
        public string session_id;
        [XmlArrayItem("element_id")]
        public CollectionElement element_id_set;
    }

    public class delete_temp_data
    {
        public string session_id;
    }

    public class return_temp_data
    {
        public List<element> element_set;
    }

    public class model
    {
        public string model_id;
        public string model_data;
    }

    public class set_model_data
    {
        public string profile_id;
        public List<model> model_set;
    }

    public class get_model_data
    {
        public string profile_id;
        [XmlArrayItem("model_id")]
        public CollectionModel model_id_set;
    }

    public class return_model_data
    {
        public List<model> model_set;
    }

    public class layout
    {
        public ushort layout_class;
        public string layout_id;
        [XmlArrayItem("trigram")]
        public CollectionTrigram trigram_set;
    }

    public class create_layout
    {
        public string profile_id;
        public ushort layout_class;
        public string layout_id;
        [XmlArrayItem("trigram")]
        public CollectionTrigram trigram_set;
    }

    public class get_layouts
    {
        public string profile_id;
        [XmlArrayItem("layout_id")]
        public CollectionLayout layout_id_set;
    }

    public class search_layout
    {
        public string profile_id;
        public ushort layout_class;
        [XmlArrayItem("trigram")]
        public CollectionTrigram trigram_set;
    }

    public class layout_candidate
    {
        public string layout_id;
        public ushort total_trigram_count;
        public ushort matching_trigram_count;
    }

    public class return_search_layout
    {
        public List<layout_candidate> layout_candidate_set;
    }

    public class get_snapshot_info
    {
        public string profile_id;
    }

    public class get_snapshot_data
    {
        public string profile_id;
        [XmlArrayItem("model_id")]
        public CollectionModel model_id_set;
    }

    public class snapshot_data
    {
        public DateTime created;
        public DateTime last_accessed;
        public string model_id;
        /// <summary>Written as usage_count, the name set_snapshot_data reads back on import.</summary>
        [XmlElement("usage_count")]
        public ushort usage_counter;
        public string model_data;
    }

    public class return_snapshot_data
    {
        public List<snapshot_data> snapshot_data_set = new List<snapshot_data>();
    }

    public class CollectionModel : List<string>
    {
    }

    public class CollectionElement : List<string>
    {
    }

    public class CollectionLayout : List<string>
    {
    }

    public class CollectionTrigram : List<ulong>
    {
        public CollectionTrigram()
        {
        }

        public CollectionTrigram(IEnumerable<ulong> trigrams) : base(trigrams)
        {
        }
    }
}
