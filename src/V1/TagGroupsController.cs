using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Query;
using System.Web.Http.OData.Routing;

namespace ElleLix.Historian.OData.V1
{
    /// <summary>
    /// Represents controller that can supports reading all the metadata of the tag and the groups available in History.
    /// <para>
    /// 1. Browse other tag groups and tags configured for a group currently being browsed.
    /// 2. Query the metadata of the all tags configured as a tagGroup name. For example, Get(Source='MyGroup')
    /// will return all the tags which is part of MyGroup. 
    /// 3. Query all the TagsGroups which are nested under a specifc Tag or TagGroup. For example, Get(Name='MyGroup').Tags will return
    /// all the tags which are part of MyGroup.
    /// </para>    
    /// </summary>
    public class TagGroupsController : ODataControllerBase, IDisposable
    {
        /// <summary>
        /// Constructs the web api model properly for $metadata and controller paths for TagGroups in the history.
        /// </summary>
        /// <param name="modelBuilder">OData model builder object</param>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            var tgs = modelBuilder.EntitySet<TagGroup>("TagGroups");

            // Configure access to the individual sets in order to describe navigation properties that apply to the Get operations.
            // Construct the OData EDM model with all the properties needed on TagGroups.
            EntityTypeConfiguration<TagGroup> tgConfig = tgs.EntityType;
            // GroupID is the entity key that the navigation links below are built from.
            tgConfig.HasKey(tg => tg.GroupID);
            tgConfig.HasMany(tg => tg.Tags);
            tgConfig.HasMany(tg => tg.Groups);

            
            // These strings must match the navigation property names configured above.
            string[] navigationPropsList = { "Tags", "Groups" };
            BuildNavigationLink<TagGroup>(tgs, "GroupID", navigationPropsList);                        
        }

        /// <summary>
        /// Handles OData requests for TagGroups.
        /// <para>
        /// 1. Browse other tag groups and tags configured for a group currently being browsed.
        /// 2. Query the metadata of the all tags configured as a tagGroup name. For example, Get(Source='MyGroup')
        /// will return all the tags which is part of MyGroup.
        /// 3. Query all the TagsGroups which are nested under a specifc Tag or TagGroup. For example, Get(Name='MyGroup').Tags will return
        /// all the tags which are part of MyGroup.
        /// </para>        
        /// </summary>
        [ProcessQueryable]
        public async Task<IEnumerable<TagGroup>> Get(ODataQueryOptions opts)
        {
            try
            {
                var queryExpand = (opts.SelectExpand != null) ? opts.SelectExpand.RawExpand : string.Empty;
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }
                var repository = await RepositoryFactory.GetTagGroupRepositoryAsync(User);
                // A missing repository yields an empty set here, whereas FetchGroup and
                // FetchGroups answer 404 in the same case.
                if (repository == null)
                    return new TagGroup[] { };

                ImpersonateUser();

                var top = CommonUtil.PreValidateTop(opts);
                var skip = CommonUtil.PreValidateSkip(opts);
                var filter = opts.Filter?.RawValue;

                // Checking the query options in this case is submitting a URL that was received in the OData query options.
                int skipToken = System.Convert.ToInt32(!string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : "0");

                IEnumerable<Models.TagGroup> modelResult = null;
                if (!IsOnPremise)
                {
                    modelResult = repository.GetAll(filter, null);  //on cloud, skip applied on the result
                    // On cloud the repository returns every match for the filter. The combined
                    // offset (skip plus decrypted skip token) is passed to ApplySkipAndTop and
                    // then skipped again from its result; for example, skip=10 and skipToken=20
                    // drop the first 30 records.
                    modelResult = ApplySkipAndTop(modelResult, skip + skipToken, top).Skip(skipToken + skip);                    
                }
                else
                {
                    // On-premise the filter is not sent and the combined offset goes to the
                    // repository as a string, so only top is applied here and the offset argument
                    // is 0.
                    modelResult = repository.GetAll(null, (skip + skipToken).ToString());   //on on-premise, skiptoken search
                    modelResult = ApplySkipAndTop(modelResult, 0, top);
                }

                // Materialized once so both expand loops and the final projection enumerate the
                // same array.
                var query = modelResult.Select(TagGroup.FromModel).ToArray();

                Dictionary<string, IEnumerable<Tag>> dictTags = new Dictionary<string, IEnumerable<Tag>>();
                Dictionary<string, IEnumerable<TagGroup>> dictGroups = new Dictionary<string, IEnumerable<TagGroup>>();

                // Tags are expanded only for an authorized user; otherwise every group gets an
                // empty Tags list. The test is a substring match on the raw $expand text.
                if (!string.IsNullOrWhiteSpace(queryExpand) && queryExpand.Contains("Tags") && IsUserAuthorized())
                {
                    foreach (var group in query)
                    {
                        // Entries are keyed by GroupName rather than GroupID; two groups with the
                        // same name make Dictionary.Add throw, and CommonExceptionHandler turns
                        // that into an error response.
                        dictTags.Add(key: group.GroupName, value: await FetchTags(group.GroupName));
                    }                    
                }

                if (!string.IsNullOrWhiteSpace(queryExpand) && queryExpand.Contains("Groups"))
                {
                    foreach (var group in query)
                    {
                        dictGroups.Add(key: group.GroupName, value: await FetchGroups(group.GroupName));
                    }
                }

                // Each result is a fresh TagGroup whose Tags and Groups are never null; groups
                // with nothing expanded get empty lists.
                return query.Select(tg => new TagGroup
                {
                    ParentID = tg.ParentID,
                    GroupID = tg.GroupID,
                    Type = tg.Type,
                    GroupName = tg.GroupName,
                    Scope = tg.Scope,
                    Tags = dictTags.ContainsKey(tg.GroupName) ? dictTags[tg.GroupName] : new List<Tag>(),
                    Groups = dictGroups.ContainsKey(tg.GroupName) ? dictGroups[tg.GroupName] : new List<TagGroup>(),
                });
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving tag groups");
            }
            finally
            {
                // Runs on every exit, including the Unauthorized throw that happens before
                // impersonation starts.
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Handles OData requests for TagGroups
        /// <para>
        /// URLs query with a id will match this method signature.
        /// </para>       
        /// </summary>
        /// <param name="key">TagGroup ID GUID</param>
        /// <param name="opts">OData query options</param>        
        [ProcessQueryable]
        public async Task<IEnumerable<TagGroup>> GetGroups([FromODataUri] string key, ODataQueryOptions opts)
        {
            try
            {
                return await FetchGroups(key, opts);                
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving tag groups");
            }
        }

        /// <summary>
        /// Handles OData requests for TagGroups
        /// <para>
        /// URL query with a id will match this method signature
        /// </para>       
        /// </summary>
        /// <param name="key">TagGroup ID guid</param>
        /// <param name="opts">OData query options</param>
        public async Task<IEnumerable<TagGroup>> Get([FromODataUri] string key, ODataQueryOptions opts)
        {
            try
            {
                // RawExpand can be null, so it is coalesced to keep the Contains calls below from
                // throwing.
                var queryExpand = (opts.SelectExpand != null) ? opts.SelectExpand.RawExpand ?? string.Empty : string.Empty;

                // FetchGroup throws NotFound for a blank key, a missing repository or an unknown
                // id, so tagGroup is non-null below.
                var tagGroup = await FetchGroup(key);

                tagGroup.Tags = IsUserAuthorized() ? 
                    (queryExpand.Contains("Tags") ? await FetchTags(tagGroup.GroupName) : new List<Tag>()) :
                    new List<Tag>();

                // Child groups are looked up by the group's name, not by the key passed in the
                // URL.
                tagGroup.Groups = queryExpand.Contains("Groups") ? await FetchGroups(tagGroup.GroupName) : new List<TagGroup>();
                    
                return new[] { tagGroup };                 
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving tag groups");
            }
            finally
            {
                UndoImpersonateUser();
            }
        }



        /// <summary>
        /// Only $format is accepted on link requests.
        /// </summary>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Format)]
        [AcceptVerbs("GET")]
        public async Task<IEnumerable<string>> CreateLink([FromODataUri] string key, string navigationProperty)
        {
            try
            {
                // The {0} placeholder is filled with a tag FQN for Tags links and with a group
                // name for Groups links.
                string url = GetBaseUrl() + "/Historian/v1/Tags('{0}')";
                string url2 = GetBaseUrl() + "/Historian/v1/Groups('{0}')";
                // Any navigation property other than "Tags" is treated as Groups.
                if (navigationProperty == "Tags")
                {
                    if (!IsUserAuthorized())
                    {
                        throw new HttpResponseException(HttpStatusCode.Unauthorized);
                    }

                    return (await FetchTags(key)).Select(tg => String.Format(url, tg.FQN));                    
                }
                else
                {
                    return (await FetchGroups(key)).Select(grp => String.Format(url2, grp.GroupName));
                }                
            }
            finally
            {
                UndoImpersonateUser();
            }
        }

        /// <summary>
        /// Handles OData requests for the tags of a group; query with a TagGroupID will match this method signature.
        /// For eg : TagGroups('GroupID')/Tags
        /// </summary>
        /// <param name="key">TagGroupID guid</param>
        /// <param name="opts">OData query options</param>
        [ProcessQueryable]
        public async Task<IEnumerable<Tag>> GetTags([FromODataUri] string key, ODataQueryOptions opts)
        {
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                return await FetchTags(key, opts);                
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving tag groups");
            }
            finally
            {
                UndoImpersonateUser();
            }
        }        

        void IDisposable.Dispose()
        {
            this.Dispose(true);
            // Finalization is suppressed because Dispose(true) has already released resources.
            GC.SuppressFinalize(this);
        }


        #region private helper methods

        /// <summary>
        /// Fetches specified taggroup.
        /// </summary>
        /// <param name="key">TagGroup ID guid</param>        
        private async Task<TagGroup> FetchGroup(string key)
        {
            Models.TagGroup modelTagGroup = null;

            try
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }
                var repository = await RepositoryFactory.GetTagGroupRepositoryAsync(User);
                if (repository == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                ImpersonateUser();

                modelTagGroup = await repository.GetTagGroupByIdAsync(key);
                if (modelTagGroup == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }
            }
            finally
            {
                UndoImpersonateUser();
            }

            // Conversion happens after impersonation is undone; modelTagGroup is non-null here
            // because a null result throws above.
            return TagGroup.FromModel(modelTagGroup);
        }

        /// <summary>
        /// Fetches all the groups associated with a group ID. 
        /// </summary>
        /// <param name="key">Group ID guid</param>
        /// <param name="opts">OData query options</param>
        private async Task<IEnumerable<TagGroup>> FetchGroups(string key, ODataQueryOptions opts = null)
        {
            TagGroup[] groups = null;

            try
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }
                var repository = await RepositoryFactory.GetTagGroupRepositoryAsync(User);
                if (repository == null)
                    throw new HttpResponseException(HttpStatusCode.NotFound);

                var top = 0;
                var skip = 0;
                int skipToken = 0;

                //Checking the query options in this case is submitting a URL that was received in the OData query options.
                if (opts != null)
                {
                    top = CommonUtil.PreValidateTop(opts);
                    skip = CommonUtil.PreValidateSkip(opts);
                    skipToken = System.Convert.ToInt32(!string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : "0");
                }

                ImpersonateUser();

                if (IsOnPremise)
                {
                    // On-premise the repository receives the parent key and the combined offset
                    // itself, so ApplySkipAndTop is given offset 0 and only limits the count.
                    groups = ApplySkipAndTop(repository.GetAll(key, (skip + skipToken).ToString())
                        .Select(TagGroup.FromModel), 0, top).ToArray();
                }
                else
                {
                    // On cloud every group is loaded and children are selected in memory by
                    // ParentID, so the offset is applied here rather than in the repository.
                    groups = repository.GetAll(null, null)
                        .Where(tg => tg.ParentID == key)
                        .Select(TagGroup.FromModel).ToArray();

                    groups = ApplySkipAndTop(groups, skip + skipToken, top)
                        .Skip(skip + skipToken).ToArray();
                }
                
                if (groups == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }
            }
            finally
            {
                UndoImpersonateUser();
            }

            return groups;
        }

        /// <summary>
        /// Fetches all the tags associated with a group ID. 
        /// </summary>
        /// <param name="key">Group ID guid</param>
        /// <param name="opts">OData query options</param>
        private async Task<IEnumerable<Tag>> FetchTags(string key, ODataQueryOptions opts = null)
        {
            var repository = await RepositoryFactory.GetTagRepositoryAsync(User);
            if (repository == null)
                throw new HttpResponseException(HttpStatusCode.BadRequest);

            var top = CommonUtil.PreValidateTop(opts);
            var skip = CommonUtil.PreValidateSkip(opts);

            // Checking the query options in this case is submitting a URL that was received in the OData query options.
            string skipToken = (opts != null && !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken)) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;

            IEnumerable<Tag> result = null;

            if (IsOnPremise)
            {
                ImpersonateUser();

                // ToArray runs the repository query once; Take then limits the materialized rows
                // to top.
                result = repository.GetAllTags(opts?.Filter?.RawValue, skipToken, top, skip, key)
                                .ToArray()          //query executed
                                .Take(top)          //applying top                
                                .Select(Tag.FromModel); //converting to Tag object
            }
            else
            {
                var groupsRepository = await RepositoryFactory.GetTagGroupRepositoryAsync(User);
                if (groupsRepository == null)
                {
                    throw new HttpResponseException(HttpStatusCode.BadRequest);
                }

                var group = await groupsRepository.GetTagGroupByIdAsync(key);
                if (group == null)
                {
                    // An unknown group on cloud yields 204 No Content, not the 404 that FetchGroup
                    // raises.
                    throw new HttpResponseException(HttpStatusCode.NoContent);
                }

                // Single quotes are doubled to escape the name inside an OData string literal; a
                // name A'B becomes 'A''B'.
                string filter = "Source eq '" + group.GroupName.Replace("'", "''") + "'";

                var modelResult = repository.GetAllTags(filter, skipToken, top, skip, null); //cloud will have skiptoken query search to get the next set of records

                if (opts != null)
                {
                    top = CommonUtil.PreValidateTop(opts);
                    skip = CommonUtil.PreValidateSkip(opts);
                    modelResult = ApplySkipAndTop(modelResult, skip, top).Skip(skip);
                }

                result = modelResult.Select(t => Tag.FromModel(t));

                // The FQN of the last tag returned is stored as the next skip token, so the
                // following page continues after that record.
                if (!IsOnPremise && result != null && result.Count() > 0)
                {
                    //setting the last record id as the next token for shell to call
                    Request.Properties["SkipToken"] = result.LastOrDefault().FQN;
                }
            }

            // Materialized so the caller does not re-run the projection on each enumeration.
            return result.ToArray();
        }


        #endregion
    }
}
