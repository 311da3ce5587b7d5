using IES.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using DOKuStar.Diagnostics.Tracing;

namespace Repository
{
  using RepoBase;

  /// <summary>
  /// This class is used to send requests for a repository to the test repository
  /// server process which will eventually call the actual methods implemented
  /// in the real repository class used for a CSA apply this is class CSARepository.
  /// </summary>
  public class HttpStorageAdapter : IRepoStorage, IHttpStorageCall
  {
    public string ObfDataSeed { get; set; } = string.Empty;
    /// <summary>
    /// Parameterisation of the blob wrapper BlobContainer. 
    /// </summary>
    public BlobContainerFormat blobContainerFormat = BlobContainerFormat.COMPRESSED_ENCRYPTED;

    /// <summary>
    /// Attribute for holding the given connection settings.
    /// </summary>
    public basic_conn_data Connection { get; set; }

    /// <summary>
    /// Attribute for the HTTP client to use.
    /// </summary>
    private static ClientCaller httpClient;

    /// <summary>
    /// CTOR of class HttpStorageAdapter initialising event related class attributes.
    /// </summary>
    public HttpStorageAdapter(basic_conn_data connection, BlobWrapper blobWrapper)
    {
      this.Connection = connection;

      // Seed and format are copied once; later changes to the wrapper do not reach this adapter.
      this.ObfDataSeed = blobWrapper.ObfDataSeed;
      this.blobContainerFormat = blobWrapper.BlobContainerFormat;
    }

    private bool initialized = false;

    /// <summary>
    /// Each of the overloaded methods create request which will then be handed over to the test repository server.
    /// </summary>
    /// <param name="actionId">The storage action id see RepoStorageActionNames.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="repositoryParamSet"></param>
    /// <returns></returns>
    public string ExecuteStorageAction(string actionId, string requestId, RepositoryRequestSet repositoryParamSet)
    {
      // The client is static but the flag is per instance, so every new adapter replaces the
      // shared ClientCaller on its first call, including for other live adapters.
      if (!initialized)
      {
        trace.WriteFinest("Initialize ClientCaller object for http communication");
        // Not synchronised: two threads calling a fresh adapter at once can each create a client.
        httpClient = new ClientCaller();

        initialized = true;
      }

      // Overwrites any request header already on the set, so the action and request id passed here
      // always win.
      repositoryParamSet.request = new repository_request { action_id = actionId, request_id = requestId };


      // Determine the route for the http call.
      if (!string.IsNullOrEmpty(this.Connection.subscription_id))
      {
        // The route is rebuilt on every call from base route, action and subscription;
        // Path.Combine yields backslashes on Windows, which are turned into URL slashes. With no
        // subscription id the route from the previous call, or the configured one, is reused
        // unchanged.
        this.Connection.route = Path.Combine(this.Connection.base_route, actionId, this.Connection.subscription_id).Replace(@"\", @"/");
      }

      return httpClient.SendParamSetRepository(this.Connection, repositoryParamSet);
    }

    public void Dispose()
    {
      // Only drops the connection; any later call through this adapter throws on the null
      // connection.
      this.Connection = null;
    }

    /// <summary>
    /// Create a new profile.
    /// </summary>
    /// <param name="profileId">The id of the profile to create.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="profileBlob"></param>
    public void SetProfileBlob(string profileId, string requestId, byte[] profileBlob)
    {
      var create_profile = new create_profile { profile_id = profileId };
      using (var blobContainer = new BlobContainer(this.ObfDataSeed))
      {
        // Packed with the format configured in the constructor; the fetch path unwraps without
        // passing a format.
        create_profile.profile_data = blobContainer.Wrap<byte[], string>(profileBlob, this.blobContainerFormat, true);
      }

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.create_profile = create_profile;
      ExecuteStorageAction("create_profile", requestId, repositoryParamSet);
    }

    /// <summary>
    /// Get a blob under profile containing bytes.
    /// </summary>
    /// <param name="profileId">The id of the profile to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    public byte[] GetProfileBlob(string profileId, string requestId)
    {
      byte[] blob = null;

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.get_profile = new get_profile { profile_id = profileId };
      string msg = ExecuteStorageAction("get_profile", requestId, repositoryParamSet);

      // An empty reply, a missing profile or empty profile data all give an empty array, never
      // null.
      if (!string.IsNullOrEmpty(msg))
      {
        var returnProfile = (return_profile)BaseHelper.Deserialize(msg, typeof(return_profile));
        if (returnProfile != null && !string.IsNullOrEmpty(returnProfile.profile_data))
        {
          using (var blobContainer = new BlobContainer(ObfDataSeed))
          {
            blob = blobContainer.Unwrap<string, byte[]>(returnProfile.profile_data);
          }
        }
      }

      // Callers therefore cannot tell a missing profile from an empty one.
      return blob ?? new byte[0];
    }

    /// <summary>
    /// Change the contents of a profile.
    /// </summary>
    /// <param name="profileId">The id of the profile to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="profileBlob"></param>
    public void UpdateProfileBlob(string profileId, string requestId, byte[] profileBlob)
    {
      var alter_profile = new alter_profile { profile_id = profileId };
      using (var blobContainer = new BlobContainer(ObfDataSeed))
      {
        // Packed exactly as in SetProfileBlob so both writes read back the same way.
        alter_profile.profile_data = blobContainer.Wrap<byte[], string>(profileBlob, this.blobContainerFormat, true);
      }

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.alter_profile = alter_profile;
      ExecuteStorageAction("alter_profile", requestId, repositoryParamSet);
    }

    /// <summary>
    /// Delete a profile.
    /// </summary>
    /// <param name="profileId">The id of the profile to delete.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    public void DeleteProfileBlob(string profileId, string requestId)
    {
      var delete_profile = new delete_profile { profile_id = profileId };
      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.delete_profile = delete_profile;
      ExecuteStorageAction("delete_profile", requestId, repositoryParamSet);
    }

    /// <summary>
    /// Return the ids of all profiles.
    /// </summary>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    public string[] GetAllProfileIds(string requestId)
    {
      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.get_all_profile_ids = new get_all_profile_ids();
      string msg = ExecuteStorageAction("get_all_profile_ids", requestId, repositoryParamSet);

      // Check for error
      if (!string.IsNullOrEmpty(msg))
      {
        /* Parse out the element
         * 
         * <profile_id_set>
         *   <profile_id>032US1_QAR005_47th</profile_id>
         * </profile_id_set>
        **/
        var xd = XDocument.Parse(msg);
        // Only the first profile_id_set is read; ids in any later set are ignored.
        var singleOrDefault = xd.Descendants("profile_id_set").FirstOrDefault();
        if (singleOrDefault != null)
          return singleOrDefault.Descendants("profile_id").Select(p => p.Value).ToArray();
      }

      // An empty reply or one without a profile_id_set yields an empty array, never null.
      return new string[0] { };
    }

    public void DeleteTemp(string sessionId, string requestId)
    {
      var delete_temp_data = new delete_temp_data { session_id = sessionId };
      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.delete_temp_data = delete_temp_data;
      ExecuteStorageAction("delete_temp_data", requestId, repositoryParamSet);
    }

    /// <summary>
    /// Post the blobs to temp storage.
    /// </summary>
    /// <param name="profileId">Id of profile to use.</param>
    /// <param name="sessionId">Session id to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="tempBlobElements">A set of blob elements to place in storage.</param>
    public void SetTempBlobs(string profileId, string sessionId, string requestId, ITempBlobElement[] tempBlobElements)
    {
      // The profile id is not part of the request; temp data is keyed by session only.
      var set_temp = new set_temp_data { session_id = sessionId };
      // IN command => blob elements => backend side temporary blob object => stored as blob element in blob.

      var elementSet = new List<element>();
      foreach (var temp in tempBlobElements)
      {
        element elem = new element { element_id = temp.Key };
        // Temp elements are sent as plain Base64, not wrapped, yet GetTempBlobs unwraps them;
        // Convert.ToBase64String throws on a null value.
        elem.element_data = Convert.ToBase64String(temp.Value);

        elementSet.Add(elem);
      }

      set_temp.element_set = elementSet;

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.set_temp_data = set_temp;
      ExecuteStorageAction("set_temp_data", requestId, repositoryParamSet);
    }

    /// <summary>
    /// Get a blob under profile indexed by a selector.
    /// </summary>
    /// <param name="profileId">Profile id to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="blobSelectors">An array of ids identifying the blobs to fetch from storage</param>
    public IModelBlobElement[] GetModelBlobs(string profileId, string requestId, string[] blobSelectors)
    {
      var blobs = new List<ModelBlobElement>();

      // Create the request.
      var get_model_data = new get_model_data { profile_id = profileId };
      var model_select = new CollectionModel();
      foreach (var key in blobSelectors)
      {
        model_select.Add(key);
      }

      get_model_data.model_id_set = model_select;

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.get_model_data = get_model_data;

      // Perform the operation.
      string msg = "";

      // A failed call is swallowed here and gives an empty result; the caller cannot tell a
      // transport error from models that do not exist.
      try
      {
        msg = ExecuteStorageAction("get_model_data", requestId, repositoryParamSet);
      }
      catch
      {
        //All objects may not exist, no error.
      }

      // Any decode failure below leaves the models parsed so far in the list, so a partial array
      // can be returned.
      if (!string.IsNullOrEmpty(msg))
      {
        // parse the result (string) and convert to 
        // BlobElement[].
        try
        {
          var returnModelData = (return_model_data)BaseHelper.Deserialize(msg, typeof(return_model_data));
          if (returnModelData.model_set != null)
          {
            foreach (var model in returnModelData.model_set)
            {
              var blobElement = new ModelBlobElement();
              blobElement.Key = model.model_id;
              // A model with empty data is still returned, with its key set and its Value left
              // unset.
              if (!string.IsNullOrEmpty(model.model_data))
              {
                using (var blobContainer = new BlobContainer(this.ObfDataSeed))
                {
                  blobElement.Value = blobContainer.Unwrap<string, byte[]>(model.model_data);
                }
              }

              blobs.Add(blobElement);
            }
          }
        }
        catch (Exception ex)
        {
          // Decoding errors are only traced at the finest level and never surface to the caller.
          trace.WriteFinest("ProdRepo.GetModelBlobs - Failed to decode blob into a list. ", ex);
          // Not a correct repository!
          // The caching handles this situation. 
        }
      }

      return blobs.Cast<IModelBlobElement>().ToArray();
    }

    /// <summary>
    /// Overwrite existing blobs associated with a list of selectors.
    /// Semantic: If an element within the set does not exist then it is created.
    /// </summary>
    /// <param name="profileId">Profile id to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="modelBlobElements">A set of model blob elements to place in storage.</param>
    public void SetModelBlobs(string profileId, string requestId, IModelBlobElement[] modelBlobElements)
    {
      var set_model_data = new set_model_data { profile_id = profileId };

      // Repository expects a "models":
      // <model id=""></model>

      // IN2 command => models => XElement array.
      var models = new List<model>();
      foreach (var modelBlobElement in modelBlobElements)
      {
        model model = new model { model_id = modelBlobElement.Key };
        // Models go out as plain Base64 rather than through BlobContainer.Wrap, while
        // GetModelBlobs unwraps what it reads, so what is stored here must be readable by Unwrap
        // on the way back. A null value is sent as an empty string.
        model.model_data = modelBlobElement.Value == null ? "" : Convert.ToBase64String(modelBlobElement.Value);

        models.Add(model);
      }

      set_model_data.model_set = models;

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.set_model_data = set_model_data;
      ExecuteStorageAction("set_model_data", requestId, repositoryParamSet);
    }

    /// <summary>
    /// Get a blob under profile and session indexed by a selector.
    /// </summary>
    /// <param name="profileId">Profile id to use.</param>
    /// <param name="sessionId">Session id to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="blobSelectors">An array of ids identifying the blobs to fetch from storage</param>
    public ITempBlobElement[] GetTempBlobs(string profileId, string sessionId, string requestId, string[] blobSelectors)
    {
      var blobs = new List<TempBlobElement>();

      // Create the request
      var get_temp_data = new get_temp_data { session_id = sessionId };
      var model_select = new CollectionElement();
      foreach (var key in blobSelectors)
      {
        model_select.Add(key);
      }

      get_temp_data.element_id_set = model_select;

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.get_temp_data = get_temp_data;

      // Perform the operation.
      string msg = ExecuteStorageAction("get_temp_data", requestId, repositoryParamSet);

      // An empty reply yields an empty array. Unlike GetModelBlobs, a failing call throws to the
      // caller here, and only decoding errors are swallowed.
      if (!string.IsNullOrEmpty(msg))
      {
        try
        {
          var returnTempData = (return_temp_data)BaseHelper.Deserialize(msg, typeof(return_temp_data));
          if (returnTempData.element_set != null)
          {
            foreach (var it in returnTempData.element_set)
            {
              var blobElement = new TempBlobElement();
              blobElement.Key = it.element_id;
              // An element with empty data is returned with only its key set.
              if (!string.IsNullOrEmpty(it.element_data))
              {
                using (var blobContainer = new BlobContainer(this.ObfDataSeed))
                {
                  blobElement.Value = blobContainer.Unwrap<string, byte[]>(it.element_data);
                }
              }

              blobs.Add(blobElement);
            }
          }
        }
        catch
        {
          // Not a correct repository!
          // The caching handles this situation. 
        }
      }

      return blobs.Cast<ITempBlobElement>().ToArray();
    }

    /// <summary>
    /// Perform a trigram search.
    /// </summary>
    /// <param name="profileId">Profile id to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="layoutClass">The layout class to search.</param>
    /// <param name="trigrams">The set of trigrams whose layout ids shall be returned. 
    ///  (and the rest of the trigrams are required to be inside the layout too).</param>
    /// <returns>A list of element wrappers containing the layoutIds that contain the trigrams.</returns>
    public ILayoutCandidateListElement[] SearchLayoutIds(string profileId, string requestId, ushort layoutClass, ulong[] trigrams)
    {
      var candidates = new List<LayoutCandidateListElement>();
      var search_layout = new search_layout
      {
        profile_id = profileId,
        layout_class = layoutClass,
        trigram_set = new CollectionTrigram(trigrams)
      };

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.search_layout = search_layout;
      string msg = ExecuteStorageAction("search_layout", requestId, repositoryParamSet);
      if (!string.IsNullOrEmpty(msg))
      {
        try
        {
          var returnSearchLayout = (return_search_layout)BaseHelper.Deserialize(msg, typeof(return_search_layout));

          // A reply with no candidate set throws here; that is caught below and an empty list is
          // formatted.
          foreach (var it in returnSearchLayout.layout_candidate_set)
          {
            var candidate = new LayoutCandidateListElement
            {
              LayoutID = it.layout_id,
              TotTriCount = it.total_trigram_count,
              FoundTriCount = it.matching_trigram_count
            };

            candidates.Add(candidate);
          }
        }
        catch (Exception ex)
        {
          trace.WriteFine("SearchLayoutIds failed with an error.", ex);
        }
      }
      // Layout ids are formatted in the hyphenated "D" Guid form for the caller, while SetLayoutID
      // sends them in the compact "N" form.
      return
        RepoTools.FormatLayoutIdGuids(candidates.ToList<ILayoutCandidateListElement>(), "D").ToArray();
    }

    /// <summary>
    /// Get layouts from repository.
    /// </summary>
    /// <param name="profileId">Profile id to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="layoutIds">An array of layout ids of the layours to fetch.</param>
    public string GetLayoutsAsXml(string profileId, string requestId, string[] layoutIds)
    {
      var get_layouts = new get_layouts { profile_id = profileId };
      var layoutSet = new CollectionLayout();
      foreach (var layoutId in layoutIds)
      {
        layoutSet.Add(layoutId);
      }

      get_layouts.layout_id_set = layoutSet;

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet { get_layouts = get_layouts };
      string msg = ExecuteStorageAction("get_layouts", requestId, repositoryParamSet);

      return msg;
    }

    /// <summary>
    /// Set the layout id and its trigrams in a repository.
    /// </summary>
    /// <param name="layoutId">Layout id to use.</param>
    /// <param name="profileId">Profile id to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="layoutClass">The layout class.</param>
    /// <param name="trigrams">The trigrams to connect to the layout id.</param>
    public void SetLayoutID(string layoutId, string profileId, string requestId, ushort layoutClass, ulong[] trigrams)
    {
      // Throws FormatException if layoutId is not a valid Guid; the server receives 32 hex digits
      // without hyphens.
      var create_layout = new create_layout { layout_id = System.Guid.Parse(layoutId).ToString("N") };
      create_layout.profile_id = profileId;
      create_layout.layout_class = layoutClass;
      var trigramSet = new CollectionTrigram();
      foreach (var trigram in trigrams)
      {
        trigramSet.Add(trigram);
      }

      create_layout.trigram_set = trigramSet;

      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.create_layout = create_layout;
      ExecuteStorageAction("create_layout", requestId, repositoryParamSet);
    }

    /// <summary>
    ///     Queries the snapshot co-functions (ModelIds). 
    ///     Look up all models associated with the guideline and look up all the co-functions for all the models.
    /// </summary>
    /// <param name="profileId">Id of target collection in the repository.</param>
    /// <param name="requestId"></param>
    /// <returns>XML document with the snapshot info content</returns>
    public string GetSnapShotInfo(string profileId, string requestId)
    {
      var get_snapshot_info = new get_snapshot_info();
      get_snapshot_info.profile_id = profileId;
      RepositoryRequestSet repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.get_snapshot_info = get_snapshot_info;

      string msg = ExecuteStorageAction("get_snapshot_info", requestId, repositoryParamSet);

      return msg;
    }

    /// <summary>
    ///     Queries the model blobs for a given profile id and an array of model ids 
    /// </summary>
    /// <param name="profileId">Id of target collection in the repository.</param>
    /// <param name="requestId"></param>
    /// <param name="modelIds">Array of model IDs for which to retrieve blob data</param>
    /// <returns>XML document with the snapshot data content</returns>
    public string GetSnapShotData(string profileId, string requestId, string[] modelIds)
    {
      var returnSnapshotData = new return_snapshot_data();

      var getSnapshotData = new get_snapshot_data();
      getSnapshotData.profile_id = profileId;
      var modelIdSet = new CollectionModel();
      foreach (var modelId in modelIds)
      {
        modelIdSet.Add(modelId);
      }

      getSnapshotData.model_id_set = modelIdSet;

      var repositoryParamSet = new RepositoryRequestSet();
      repositoryParamSet.get_snapshot_data = getSnapshotData;

      string msg = ExecuteStorageAction("get_snapshot_data", requestId, repositoryParamSet);

      // If the reply cannot be deserialized or unwrapped, the raw server message is returned
      // unchanged.
      if (!string.IsNullOrEmpty(msg))
      {
        try
        {
          var returnData = (return_snapshot_data)BaseHelper.Deserialize(msg, typeof(return_snapshot_data));
          if (returnData.snapshot_data_set != null)
          {
            foreach (var d in returnData.snapshot_data_set)
            {
              using (var blobContainer = new BlobContainer(this.ObfDataSeed))
              {
                // Snapshot model data is treated as packed whenever the configured format
                // compresses or encrypts, and as plain text only for AS_IS.
                var isCompressed = blobContainerFormat.IsCommpressed() || blobContainerFormat.IsEncrypted();
                // Each entry is unwrapped in place, so the re-serialized document below carries
                // plain model data instead of the packed form the server returned.
                d.model_data = blobContainer.Unwrap<string, string>(d.model_data, isCompressed);

                returnSnapshotData.snapshot_data_set.Add(d);
              }
            }

            //Serialize to return to CFX
            msg = BaseHelper.Serialize(returnSnapshotData, false).OuterXml;
          }
        }
        catch (Exception)
        {
        }
      }

      return msg;
    }

    /// <summary>
    /// Import a set of layouts in XML.
    /// </summary>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <param name="layoutsXml">The XML document</param>
    /// <returns>The result of the operation</returns>
    public string ImportLayoutsXml(string requestId, string layoutsXml)
    {
      // The XML goes through untouched as raw multipart data; nothing is wrapped or validated
      // here.
      return ExecuteStorageAction("create_layouts", requestId, new RepositoryRequestSet() { raw_multipart_data = layoutsXml });
    }

    /// <summary>
    ///      Loads the snapshot data, parses the XML and creates the XML content to be returned
    /// </summary>
    /// <param name="requestId"></param>
    /// <param name="snapshotXml">Snapshot XML</param>
    /// <returns></returns>
    public string ImportSnapshotXml(string requestId, string snapshotXml)
    {
      return ExecuteStorageAction("set_snapshot_data", requestId, new RepositoryRequestSet() { raw_multipart_data = snapshotXml });
    }

    /// <summary>
    /// Get layout data using the high performance interface.
    /// </summary>
    /// <param name="profileId"></param>
    /// <param name="requestId"></param>
    /// <param name="layoutIds"></param>
    /// <returns></returns>
    public ILayoutIdListElement[] GetLayouts(string profileId, string requestId, string[] layoutIds)
    {
      // The raw server reply must be well-formed XML, or ParseLayoutsXml throws.
      string strLayouts = GetLayoutsAsXml(profileId, requestId, layoutIds);

      var result = ParseLayoutsXml(strLayouts).Select(l => new LayoutIdListElement()
      {
        LayoutClass = l.layout_class,
        LayoutID = l.layout_id,
        TrigramSet = l.trigram_set.ToArray()
      }).ToArray();

      return result;
    }

    /// <summary>
    /// Helper function to parse the layout XML content.
    /// </summary>
    /// <param name="layoutCFXML"></param>
    /// <returns></returns>
    private List<layout> ParseLayoutsXml(string layoutCFXML)
    {
      XmlDocument xmlDocCF = new XmlDocument();
      xmlDocCF.LoadXml(layoutCFXML);

      // Matches layout elements at any depth in the document, not only at the root level.
      XmlNodeList xmlCFnodes = xmlDocCF.SelectNodes(@"//layout");

      var layouts = new List<layout>();
      foreach (XmlNode _node in xmlCFnodes)
      {
        var new_layout = new layout();
        // Each layout must carry layout_class and layout_id children; a missing node throws
        // NullReferenceException, and a bad number throws from Parse.
        new_layout.layout_class = ushort.Parse(_node.SelectSingleNode("layout_class").InnerText);
        new_layout.layout_id = _node.SelectSingleNode("layout_id").InnerText;
        List<ulong> trigramSet = new List<ulong>();
        // Collects trigram elements at any depth below this layout, in document order.
        foreach (XmlNode _trigram in _node.SelectNodes(@".//trigram"))
        {
          trigramSet.Add(ulong.Parse(_trigram.InnerText));
        }

        new_layout.trigram_set = new CollectionTrigram(trigramSet);

        layouts.Add(new_layout);
      }

      return layouts;
    }

    /// <summary>
    /// Get a list of all model ids.
    /// </summary>
    /// <param name="profileId">Profile id to use.</param>
    /// <param name="requestId">The identifier used to correlate a response to the request.</param>
    /// <returns></returns>
    public string[] GetAllModelIds(string profileId, string requestId)
    {
      string snapShotInfo = this.GetSnapShotInfo(profileId, requestId);
      XmlDocument docInfo = new XmlDocument();
      // Throws if the snapshot info reply is empty or not XML; there is no empty-result fallback
      // here.
      docInfo.LoadXml(snapShotInfo);
      List<string> modelIds = new List<string>();
      foreach (XmlNode node in docInfo.SelectNodes(@"//snapshot_info"))
      {
        // Ids are trimmed before Distinct, so ids differing only in surrounding whitespace count
        // once.
        modelIds.Add(node.SelectSingleNode("model_id").InnerText.Trim());
      }

      // Duplicates across snapshot entries are removed; first-seen order is kept.
      return modelIds.Distinct().ToArray();
    }

    /// <summary>
    /// ITrace instance to be used for all debug code in this class.
    /// </summary>
    private static readonly ITrace trace = TraceManager.GetTracer(typeof(ProdRepo));


  }

  /// <summary>
  ///  The repository servers supports a client storage format for blobs. This class supports the settings format and
  ///  the access to repository method via this format. This way of access is called direct communication between service proxy 
  ///  of Repository library and this storage adapter implementation.
  /// </summary>
  public interface IHttpStorageCall
  {

    /// <summary>
    /// Each of the overloaded methods create request which will then be handed over to the test repository server.
    /// </summary>
    /// <param name="action_id">The storage action id see RepoStorageActionNames.</param>
    /// <param name="request_id">The identifier used to correlate a response to the request.</param>
    /// <param name="repositoryParamSet"></param>
    string ExecuteStorageAction(string action_id, string request_id, RepositoryRequestSet repositoryParamSet);
  }

  /// <summary>
  /// Flags: COMPRESSED_ENCRYPTED is 0x01 | 0x02 = 0x03, and AS_IS (0) means neither step is
  /// applied.
  /// </summary>
  [Flags]
  public enum BlobContainerFormat : byte
  {
    AS_IS = 0x0,
    COMPRESSED = 0x01,
    ENCRYPTED = 0x02,
    COMPRESSED_ENCRYPTED = COMPRESSED | ENCRYPTED
  }

}
