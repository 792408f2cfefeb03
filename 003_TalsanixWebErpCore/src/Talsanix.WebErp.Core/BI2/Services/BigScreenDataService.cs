/*
 * Manages a team's BI data connections, datasets, and share links, and answers dashboard data
 * queries. Every call is scoped by the team id on the caller: a dataset definition is validated
 * before it is saved, previewed, or published, and queries run through a gateway built for one
 * team. Published dashboards read only the dataset versions listed in their manifest, through a
 * query coordinator. Coordinators are held in a process-wide cache, so service instances on the
 * same connection string and team share one. Anonymous share links are resolved by token hash and
 * password before the same query path runs under a synthetic actor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.BLL;
using Talsanix.WebErp.Core.BI2.Contracts;
using Talsanix.WebErp.Core.BI2.Data;
using Talsanix.WebErp.Core.BI2.Security;
using Talsanix.WebErp.Core.BI2.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talsanix.WebErp.Core.BI2.Services
{
    public sealed class BigScreenDataService : IBigScreenDataService
    {
        /// <summary>
        /// Process-wide cache of coordinators, keyed by CoordinatorFor's SHA-256/Base64 hash of
        /// connection string and team id, so it outlives any one service instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DatasetQueryCoordinator> Coordinators = new ConcurrentDictionary<string, DatasetQueryCoordinator>();
        private readonly DataCatalogRepository _repository;
        private readonly BigScreenRepository _screenRepository;
        private readonly DatasetDefinitionValidator _validator;
        private readonly IDataSourceSecretProtector _secretProtector;
        private readonly DatasetQueryGateway _gateway;
        private readonly ErpModuleDatasetAdapter _erpModules;
        private readonly DatasetQueryCoordinator _coordinator;
        /// <summary>
        /// Issues share tokens and password hashes and verifies them. Only the token hash and the
        /// password hash and salt are handed to the repository.
        /// </summary>
        private readonly ShareTokenCodec _shareTokens;
        private readonly string _connectionString;

        /// <summary>
        /// Wires every collaborator to one database operator. Both the gateway and the coordinator
        /// are bound to the given teamId, so each query made through this instance runs under that
        /// team.
        /// </summary>
        public BigScreenDataService(AdsOperater dbOperator, IDataSourceSecretProtector secretProtector, string teamId, RequestHandler requestHandler)
        {
            if (dbOperator == null) throw new ArgumentNullException(nameof(dbOperator));
            if (secretProtector == null) throw new ArgumentNullException(nameof(secretProtector));
            _repository = new DataCatalogRepository(dbOperator);
            _screenRepository = new BigScreenRepository(dbOperator);
            _validator = new DatasetDefinitionValidator();
            _secretProtector = secretProtector;
            _connectionString = dbOperator.ConnectionString;
            _erpModules = new ErpModuleDatasetAdapter(dbOperator, requestHandler);
            _gateway = new DatasetQueryGateway(_repository, secretProtector, _connectionString, teamId, _erpModules);
            // Taken from the static cache rather than created new, so repeated constructions for
            // the same team reuse one coordinator.
            _coordinator = CoordinatorFor(teamId);
            _shareTokens = new ShareTokenCodec();
        }

        public IList<DataSourceDto> ListDataSources(BigScreenActor actor) => _repository.ListDataSources(actor.TeamId);

        public DataSourceDto CreateDataSource(BigScreenActor actor, CreateDataSourceCommand command)
        {
            // Trims and upper-cases the type, checks the name, and rewrites ConfigJson in place
            // before anything is encrypted or stored.
            NormalizeDataSource(command);
            // A blank secret yields null for non-SQL types, and the stored key version is then
            // null too, so no key is recorded without ciphertext.
            var secret = EncryptSecret(command.SourceType, command.Secret, true);
            try { return _repository.CreateDataSource(actor.TeamId, actor.UserId, command, secret, secret == null ? null : _secretProtector.KeyVersion); }
            catch (Exception exception) { throw MapUniqueName(exception, "数据连接名称已存在。"); }
        }

        /// <summary>
        /// The update command is passed to NormalizeDataSource, which takes a
        /// CreateDataSourceCommand, so it must be assignable to that type.
        /// </summary>
        public DataSourceDto UpdateDataSource(BigScreenActor actor, UpdateDataSourceCommand command)
        {
            NormalizeDataSource(command);
            // When ReplaceSecret is false, both the ciphertext and key version are sent as null.
            // The stored secret is left to the repository.
            var secret = command.ReplaceSecret ? EncryptSecret(command.SourceType, command.Secret, true) : null;
            DataSourceDto result;
            try { result = _repository.UpdateDataSource(actor.TeamId, actor.UserId, command, secret, command.ReplaceSecret ? _secretProtector.KeyVersion : null); }
            catch (Exception exception) { throw MapUniqueName(exception, "数据连接名称已存在。"); }
            // A null result covers both an unknown id and a connection owned by another team.
            if (result == null) throw new BigScreenNotFoundException("数据连接不存在或不属于当前团队。");
            return result;
        }

        public DataSourceTestDto TestDataSource(BigScreenActor actor, Guid dataSourceId)
        {
            return _gateway.TestConnection(_repository.GetDataSourceSecret(dataSourceId, actor.TeamId));
        }

        public void DeleteDataSource(BigScreenActor actor, Guid dataSourceId)
        {
            // A zero row count covers both a missing connection and one still referenced by a
            // dataset that is not archived. One conflict code is used for both.
            if (_repository.ArchiveDataSource(dataSourceId, actor.TeamId, actor.UserId) == 0)
                throw new BigScreenConflictException("DATA_SOURCE_IN_USE", "数据连接不存在，或仍被未归档数据集引用。");
        }

        public IList<ErpModuleDto> ListErpModules(BigScreenActor actor, Guid dataSourceId)
        {
            // Rejects connections that are missing, outside the team, or not of type ERP before
            // the adapter is asked for modules.
            var source = DemandErpDataSource(actor, dataSourceId);
            return _erpModules.ListModules(source);
        }

        public ErpModuleDescriptionDto DescribeErpModule(BigScreenActor actor, ErpModuleCommand command)
        {
            if (command == null) throw new BigScreenValidationException("请求体不能为空。");
            var source = DemandErpDataSource(actor, command.DataSourceId);
            return _erpModules.Describe(source, command.ModuleId, command.MenuId);
        }

        public IList<ErpModuleDetailDto> ListErpModuleDetails(BigScreenActor actor, ErpModuleCommand command)
        {
            if (command == null) throw new BigScreenValidationException("请求体不能为空。");
            var source = DemandErpDataSource(actor, command.DataSourceId);
            return _erpModules.ListDetails(source, command.ModuleId, command.MenuId);
        }

        public IList<DatasetSummaryDto> ListDatasets(BigScreenActor actor) => _repository.ListDatasets(actor.TeamId);
        public DatasetDraftDto GetDatasetDraft(BigScreenActor actor, Guid datasetId) => GetDataset(actor, datasetId);
        /// <summary>
        /// GetDataset is called only for its not-found check against the team before versions are
        /// listed.
        /// </summary>
        public IList<DatasetVersionDto> ListDatasetVersions(BigScreenActor actor, Guid datasetId) { GetDataset(actor, datasetId); return _repository.ListDatasetVersions(datasetId, actor.TeamId); }
        /// <summary>
        /// Import history exists only for FILE datasets. Any other type gets an empty list, not an
        /// error.
        /// </summary>
        public IList<FileImportDto> ListFileImports(BigScreenActor actor, Guid datasetId) { var dataset = GetDataset(actor, datasetId); if (!string.Equals(dataset.DatasetType, "FILE", StringComparison.OrdinalIgnoreCase)) return new List<FileImportDto>(); return _repository.ListFileImports(datasetId, actor.TeamId); }

        public DatasetDraftDto CreateDataset(BigScreenActor actor, CreateDatasetCommand command)
        {
            // Name and type are normalised on the command itself, so the repository stores the
            // trimmed name and the canonical type, with SQLSERVER becoming SQL.
            command.Name = ValidateName(command.Name, "数据集");
            command.DatasetType = NormalizeDatasetType(command.DatasetType);
            var validation = ValidateDefinition(actor, command.DataSourceId, command.DatasetType, command.DefinitionJson);
            DemandValid(validation);
            DatasetDraftDto result;
            try { result = _repository.CreateDataset(actor.TeamId, actor.UserId, command); }
            catch (Exception exception) { throw MapUniqueName(exception, "数据集名称已存在。"); }
            // A null result is reported as a missing, disabled, or foreign data connection.
            if (result == null) throw new BigScreenNotFoundException("数据连接不存在、已禁用或不属于当前团队。");
            return result;
        }

        public long SaveDatasetDraft(BigScreenActor actor, SaveDatasetDraftCommand command)
        {
            var dataset = GetDataset(actor, command.DatasetId);
            // The new definition is checked against the stored dataset's source and type, because
            // the draft command cannot change either.
            DemandValid(ValidateDefinition(actor, dataset.DataSourceId, dataset.DatasetType, command.DefinitionJson));
            var revision = _repository.SaveDatasetDraft(command, actor.TeamId, actor.UserId);
            // A negative revision means the expected revision no longer matched. The draft is read
            // again only to put the current revision into the conflict message.
            if (revision < 0) { var current = GetDataset(actor, command.DatasetId); throw new BigScreenConflictException("DATASET_REVISION_CONFLICT", "数据集草稿已更新，当前 revision 为 " + current.DraftRevision + "。"); }
            return revision;
        }

        public ValidationDto ValidateDataset(BigScreenActor actor, Guid datasetId)
        {
            var dataset = GetDataset(actor, datasetId);
            var result = ValidateDefinition(actor, dataset.DataSourceId, dataset.DatasetType, dataset.DefinitionJson);
            return new ValidationDto { Valid = result.IsValid, Errors = result.Errors };
        }

        public DatasetQueryResult PreviewDataset(BigScreenActor actor, PreviewDatasetCommand command)
        {
            var dataset = GetDataset(actor, command.DatasetId);
            // A blank DefinitionJson previews the stored draft. Otherwise the unsaved definition
            // is validated and previewed without being saved.
            var definition = string.IsNullOrWhiteSpace(command.DefinitionJson) ? dataset.DefinitionJson : command.DefinitionJson;
            DemandValid(ValidateDefinition(actor, dataset.DataSourceId, dataset.DatasetType, definition));
            return _gateway.Preview(dataset, definition, command.Parameters, command.Selection == null ? null : command.Selection.ParentKeyValue);
        }

        public DatasetQueryResult PreviewDatasetVersion(BigScreenActor actor, PreviewDatasetVersionCommand command)
        {
            // Confirms the version belongs to the caller's team, then executes through the gateway
            // directly, without the coordinator used by dashboard queries.
            var version = _repository.GetDatasetVersion(command.DatasetVersionId, actor.TeamId);
            if (version == null) throw new BigScreenNotFoundException("数据集版本不存在或不属于当前团队。");
            // Permission scope is "team:user", for example "42:u7". Missing parameters become an
            // empty dictionary.
            return _gateway.Execute(new DatasetQueryRequest { DatasetVersionId = command.DatasetVersionId.ToString(), Parameters = command.Parameters ?? new Dictionary<string, object>(), PermissionScope = actor.TeamId + ":" + actor.UserId, ParentKeyValue = command.Selection == null ? null : command.Selection.ParentKeyValue });
        }

        public DatasetVersionDto PublishDataset(BigScreenActor actor, PublishDatasetCommand command)
        {
            var dataset = GetDataset(actor, command.DatasetId);
            // First optimistic check. The repository checks ExpectedRevision again at publish
            // time, and a race there is reported as DATASET_PUBLISH_CONFLICT instead.
            if (dataset.DraftRevision != command.ExpectedRevision) throw new BigScreenConflictException("DATASET_REVISION_CONFLICT", "发布前数据集草稿已变化。");
            DemandValid(ValidateDefinition(actor, dataset.DataSourceId, dataset.DatasetType, dataset.DefinitionJson));
            // Fields and parameters are copied out of the definition as standalone JSON arrays. A
            // definition without either key publishes "[]" for it.
            var definition = JObject.Parse(dataset.DefinitionJson);
            var fieldsToken = definition["fields"];
            if (fieldsToken == null) {
                fieldsToken = new JArray();
            }
            var fields = JsonConvert.SerializeObject(fieldsToken);
            var parametersToken = definition["parameters"];
            if (parametersToken == null) {
                parametersToken = new JArray();
            }
            var parameters = JsonConvert.SerializeObject(parametersToken);
            // The checksum is SHA-256 over the UTF-8 definition text, so two versions with
            // byte-identical definitions get equal checksums.
            var result = _repository.PublishDataset(command.DatasetId, command.ExpectedRevision, actor.TeamId, actor.UserId, fields, parameters, Checksum(dataset.DefinitionJson));
            if (result == null) throw new BigScreenConflictException("DATASET_PUBLISH_CONFLICT", "发布时数据集 revision 已变化。");
            // Invalidates the coordinator with a null argument after a successful publish.
            _coordinator.Invalidate(null);
            return result;
        }

        public UploadFileDatasetResultDto UploadFileDataset(BigScreenActor actor, Guid datasetId, long expectedRevision, string fileName, long fileSizeBytes, Stream input)
        {
            // Accepts 1 to 20,971,520 bytes (20 × 1024 × 1024). The declared size is checked
            // before the stream is read.
            if (fileSizeBytes <= 0 || fileSizeBytes > 20 * 1024 * 1024) throw new BigScreenValidationException("导入文件大小必须在 1 字节到 20MB 之间。");
            var dataset = GetDataset(actor, datasetId);
            if (dataset.DraftRevision != expectedRevision) throw new BigScreenConflictException("DATASET_REVISION_CONFLICT", "文件导入前数据集草稿已变化。");
            if (!string.Equals(dataset.DatasetType, "FILE", StringComparison.OrdinalIgnoreCase)) throw new BigScreenValidationException("只有 FILE 类型数据集可以上传文件。");
            byte[] fileBytes;
            // Buffers the whole upload so its real length can be compared with the declared size
            // and hashed later.
            using (var buffer = new MemoryStream()) { input.CopyTo(buffer); fileBytes = buffer.ToArray(); }
            if (fileBytes.Length != fileSizeBytes) throw new BigScreenValidationException("上传文件长度与请求声明不一致。");
            FileDatasetTable parsed;
            // Only InvalidDataException from the parser becomes a validation error. Any other
            // exception propagates unchanged.
            try { using (var reader = new MemoryStream(fileBytes, false)) parsed = new FileDatasetParser().Parse(fileName, reader); }
            catch (InvalidDataException exception) { throw new BigScreenValidationException(exception.Message); }
            var importId = Guid.NewGuid();
            // Rewrites the draft as a file-mode query bound to this import id. The stored limits
            // are a 10-second timeout, 10,000 rows, and 5,242,880 bytes (5 × 1024 × 1024). The
            // field list is replaced by the parsed columns.
            var definition = JObject.Parse(dataset.DefinitionJson);
            definition["sourceType"] = "file";
            var query = definition["query"] as JObject ?? new JObject();
            query["mode"] = "file"; query["fileImportId"] = importId.ToString();
            query["timeoutSeconds"] = 10; query["rowLimit"] = 10000; query["byteLimit"] = 5242880;
            definition["query"] = query;
            definition["fields"] = JArray.FromObject(parsed.Fields.Select(field => new { name = field.Name, title = field.Title, type = field.Type, nullable = field.Nullable }));
            var definitionJson = definition.ToString(Formatting.None);
            DemandValid(ValidateDefinition(actor, dataset.DataSourceId, dataset.DatasetType, definitionJson));
            // The draft is saved before the rows are imported, so savedRevision can be stored with
            // the import and used to publish.
            var savedRevision = _repository.SaveDatasetDraft(new SaveDatasetDraftCommand { DatasetId = datasetId, ExpectedRevision = expectedRevision, DefinitionJson = definitionJson }, actor.TeamId, actor.UserId);
            if (savedRevision < 0) throw new BigScreenConflictException("DATASET_REVISION_CONFLICT", "保存文件数据集定义时 revision 已变化。");
            try
            {
                _repository.ImportFilePending(importId, dataset, savedRevision, parsed, SafeFileName(fileName), fileSizeBytes, Checksum(fileBytes), actor.TeamId, actor.UserId);
            }
            catch
            {
                // Best-effort rollback: the previous definition is written back at savedRevision,
                // and any error from that write is swallowed so the original import failure is
                // what gets rethrown.
                try { _repository.SaveDatasetDraft(new SaveDatasetDraftCommand { DatasetId = datasetId, ExpectedRevision = savedRevision, DefinitionJson = dataset.DefinitionJson }, actor.TeamId, actor.UserId); } catch { }
                throw;
            }
            // Publishing through the public method re-validates the definition and invalidates the
            // coordinator. A concurrent draft edit after the save shows up here as a conflict.
            var version = PublishDataset(actor, new PublishDatasetCommand { DatasetId = datasetId, ExpectedRevision = savedRevision });
            var import = _repository.GetFileImport(importId, actor.TeamId);
            return new UploadFileDatasetResultDto { Version = version, Import = import };
        }

        public void ArchiveDataset(BigScreenActor actor, Guid datasetId)
        {
            if (_repository.ArchiveDataset(datasetId, actor.TeamId, actor.UserId) == 0) throw new BigScreenNotFoundException("数据集不存在或已归档。");
        }

        public IList<PublishedDatasetResultDto> QueryPublishedDatasets(BigScreenActor actor, QueryPublishedDatasetsCommand command)
        {
            // Only the screen's published version is used, and its manifest limits which dataset
            // versions may be queried.
            var screen = _screenRepository.GetPublished(command.ScreenId, actor.TeamId);
            if (screen == null) throw new BigScreenNotFoundException("大屏没有已发布版本。");
            return QueryVersionDatasets(actor, command, screen, _coordinator, new DatasetQueryExecutor(_gateway.Execute), false);
        }

        public IList<PublishedDatasetResultDto> QuerySharedDatasets(QueryPublishedDatasetsCommand command)
        {
            byte[] hashBytes;
            // Null command fields become null token and password, which DemandShareLink turns into
            // the same not-found error as any bad link.
            var resolved = DemandShareLink(command == null ? null : command.ShareToken, command == null ? null : command.SharePassword, out hashBytes);
            // The token alone picks the screen, so a token for one screen cannot be used to query
            // another screen id.
            if (command.ScreenId != resolved.ScreenId) throw new BigScreenNotFoundException("分享链接与大屏不匹配。");
            var screen = _repository.GetSharedScreen(resolved.ShareLinkId, hashBytes);
            if (screen == null) throw new BigScreenNotFoundException("链接无效、已撤销或已过期。");
            // Synthetic actor whose user id is "share:" plus the link id as 32 hex digits without
            // hyphens. It gives each link its own permission scope.
            var anonymousActor = new BigScreenActor { TeamId = resolved.TeamId, UserId = "share:" + resolved.ShareLinkId.ToString("N"), UserName = "匿名分享访问" };
            // A fresh gateway is built for the link's team rather than reusing _gateway, which is
            // bound to the team this service was constructed for.
            var sharedGateway = new DatasetQueryGateway(_repository, _secretProtector, _connectionString, resolved.TeamId, _erpModules);
            return QueryVersionDatasets(anonymousActor, command, screen, CoordinatorFor(resolved.TeamId), new DatasetQueryExecutor(sharedGateway.Execute), true);
        }

        private IList<PublishedDatasetResultDto> QueryVersionDatasets(BigScreenActor actor, QueryPublishedDatasetsCommand command, ScreenVersionDto screen, DatasetQueryCoordinator coordinator, DatasetQueryExecutor executor, bool shared)
        {
            // An empty or missing query list returns an empty result without reading the manifest.
            // More than 20 queries are refused as a rate limit.
            if (command.Queries == null || command.Queries.Count == 0) return new List<PublishedDatasetResultDto>();
            if (command.Queries.Count > 20) throw new BigScreenRateLimitException("单次最多查询 20 个已发布数据集。");
            var manifest = ParseManifest(screen.DatasetManifestJson);
            var results = new List<PublishedDatasetResultDto>();
            foreach (var query in command.Queries)
            {
                // A version that is not pinned in the manifest aborts the whole batch. No partial
                // results are returned.
                if (!manifest.Contains(query.DatasetVersionId)) throw new BigScreenForbiddenException("请求的数据集版本未固定在当前大屏发布版本中。");
                if (shared)
                {
                    // Shared access re-reads the version under the link's team and refuses ERP
                    // datasets, which need a logged-in ERP user.
                    var candidateVersion = _repository.GetDatasetVersion(query.DatasetVersionId, actor.TeamId);
                    if (candidateVersion == null) throw new BigScreenNotFoundException("数据集版本不存在或不属于当前团队。");
                    if (string.Equals(candidateVersion.DatasetType, "ERP", StringComparison.OrdinalIgnoreCase))
                        throw new BigScreenForbiddenException("ERP_MODULE_AUTH_REQUIRED", "ERP 模块数据必须使用已登录 ERP 用户身份查询。");
                }
                var result = coordinator.Query(new DatasetQueryRequest { DatasetVersionId = query.DatasetVersionId.ToString(), Parameters = query.Parameters ?? new Dictionary<string, object>(), PermissionScope = actor.TeamId + ":" + actor.UserId, ParentKeyValue = query.Selection == null ? null : query.Selection.ParentKeyValue }, executor);
                // Stale, LastSuccessAt, and ErrorCode are copied from the coordinator result, so a
                // failed query can still return rows in its entry instead of throwing.
                results.Add(new PublishedDatasetResultDto { DatasetVersionId = query.DatasetVersionId, Rows = result.Rows, Fields = result.Fields, Stale = result.Stale, LastSuccessAt = result.LastSuccessAt, ErrorCode = result.ErrorCode });
            }
            return results;
        }

        public ShareLinkDto CreateShareLink(BigScreenActor actor, CreateShareLinkCommand command)
        {
            DemandFutureExpiry(command.ExpiresAt);
            // When the team id parses as a positive integer, it is passed to the token codec.
            // Otherwise the overload without a team id is used.
            int parsedTeamId; var secret = int.TryParse(actor.TeamId, out parsedTeamId) && parsedTeamId > 0 ? _shareTokens.Create(command.Password, parsedTeamId) : _shareTokens.Create(command.Password);
            // The Base64 token hash is decoded to bytes for storage. The plain token is attached
            // to the result only after the row is created, so this response is the only place it
            // appears.
            var result = _repository.CreateShareLink(actor.TeamId, actor.UserId, command, Convert.FromBase64String(secret.TokenHash), secret.PasswordHash, secret.PasswordSalt);
            if (result == null) throw new BigScreenNotFoundException("大屏或目标发布版本不存在。");
            result.Token = secret.Token;
            return result;
        }
        public ShareLinkDto UpdateShareLink(BigScreenActor actor, UpdateShareLinkCommand command)
        {
            DemandFutureExpiry(command.ExpiresAt);
            // A new password hash and salt are produced only when ReplacePassword is set.
            // Otherwise both go to the repository as null.
            var secret = command.ReplacePassword ? _shareTokens.Create(command.Password) : null;
            var result = _repository.UpdateShareLink(actor.TeamId, command, secret == null ? null : secret.PasswordHash, secret == null ? null : secret.PasswordSalt);
            if (result == null) throw new BigScreenNotFoundException("分享链接不存在或不属于当前团队。");
            return result;
        }
        public void RevokeShareLink(BigScreenActor actor, Guid shareLinkId) { if (_repository.RevokeShareLink(shareLinkId, actor.TeamId) == 0) throw new BigScreenNotFoundException("分享链接不存在、已撤销或不属于当前团队。"); }

        public ResolvedShareDto ResolveShareLink(ResolveShareLinkCommand command)
        {
            byte[] hashBytes;
            var link = DemandShareLink(command == null ? null : command.Token, command == null ? null : command.Password, out hashBytes);
            // The link is looked up a second time with the token hash to get the screen. A null
            // screen gets the same message as a failed token or password check.
            var screen = _repository.GetSharedScreen(link.ShareLinkId, hashBytes);
            if (screen == null) throw new BigScreenNotFoundException("链接无效、已撤销或已过期。");
            return new ResolvedShareDto { ShareLinkId = link.ShareLinkId, Screen = screen };
        }

        /// <summary>
        /// Hashes the token, with null treated as empty, and looks the link up by that hash. It
        /// rejects revoked links, links whose expiry is at or before DateTime.UtcNow, and wrong
        /// passwords. Each of these raises the same not-found error, so a caller cannot tell which
        /// check failed. The hash bytes are returned through the out parameter for the later screen
        /// lookup.
        /// </summary>
        private ShareLinkRecord DemandShareLink(string token, string password, out byte[] hash)
        {
            hash = Convert.FromBase64String(_shareTokens.HashToken(token ?? string.Empty));
            var link = _repository.ResolveShareLink(hash); if (link == null || link.RevokedAt.HasValue || (link.ExpiresAt.HasValue && link.ExpiresAt.Value <= DateTime.UtcNow) || !_shareTokens.VerifyPassword(password, link.PasswordSalt, link.PasswordHash)) throw new BigScreenNotFoundException("链接无效、已撤销或已过期。"); return link;
        }

        private DatasetQueryCoordinator CoordinatorFor(string teamId)
        {
            // The key is a Base64 SHA-256 of "connectionString|teamId", so two databases with the
            // same team id get separate coordinators.
            var key = Hash(_connectionString + "|" + teamId);
            // GetOrAdd may run the factory more than once under contention, but only one
            // coordinator is stored for each key.
            return Coordinators.GetOrAdd(key, ignored => new DatasetQueryCoordinator(TimeSpan.FromSeconds(5)));
        }

        public void WriteAudit(Guid requestId, BigScreenActor actor, string action, string resourceType, Guid? resourceId, bool success, string errorCode, string detailJson, string ipAddress)
        {
            _repository.WriteAudit(requestId, actor, action, resourceType, resourceId, success, errorCode, detailJson, ipAddress);
        }

        private DatasetDraftDto GetDataset(BigScreenActor actor, Guid id)
        {
            // Every dataset operation goes through this lookup with the actor's team id, so
            // datasets of other teams are reported as not found.
            var dataset = _repository.GetDatasetDraft(id, actor.TeamId);
            if (dataset == null) throw new BigScreenNotFoundException("数据集不存在或不属于当前团队。");
            return dataset;
        }

        private DataSourceSecretDto DemandErpDataSource(BigScreenActor actor, Guid dataSourceId)
        {
            var source = _repository.GetDataSourceSecret(dataSourceId, actor.TeamId);
            if (source == null) throw new BigScreenNotFoundException("ERP 数据连接不存在、已禁用或不属于当前团队。");
            if (!string.Equals(source.SourceType, "ERP", StringComparison.OrdinalIgnoreCase)) throw new BigScreenValidationException("所选数据连接不是 ERP 模块连接。");
            return source;
        }

        private DatasetDefinitionValidationResult ValidateDefinition(BigScreenActor actor, Guid? dataSourceId, string datasetType, string definitionJson)
        {
            // The source is read only when an id is given. An id that does not resolve for the
            // team ends validation early with this single error.
            var source = dataSourceId.HasValue ? _repository.GetDataSourceSecret(dataSourceId.Value, actor.TeamId) : null;
            if (dataSourceId.HasValue && source == null) { var missing = new DatasetDefinitionValidationResult(); missing.Errors.Add("数据连接不存在、已禁用或不属于当前团队。"); return missing; }
            var config = source == null ? new JObject() : JObject.Parse(source.ConfigJson ?? "{}");
            // Absent allowedDatabases or registeredProcedures keys become empty arrays. Allowed
            // ERP modules are passed to the validator as "moduleId|menuId" strings.
            var allowedDatabases = config["allowedDatabases"] == null ? new string[0] : config["allowedDatabases"].Values<string>().ToArray();
            var registeredProcedures = config["registeredProcedures"] == null ? new string[0] : config["registeredProcedures"].Values<string>().ToArray();
            var allowedModules = ErpModuleDatasetAdapter.AllowedModules(source).Select(item => item.ModuleId + "|" + item.MenuId).ToArray();
            var result = _validator.Validate(definitionJson, allowedDatabases, registeredProcedures, allowedModules);
            var expectedSource = DefinitionSourceType(datasetType);
            string actualSource;
            // A definition that fails to parse, or has no sourceType, is compared as an empty
            // string, which always produces the mismatch error.
            try { actualSource = (string)JObject.Parse(definitionJson)["sourceType"]; } catch { actualSource = string.Empty; }
            // For example, dataset type "sqlserver" normalises to SQL and requires sourceType
            // "sqlServer", compared case-insensitively.
            if (!string.Equals(expectedSource, actualSource, StringComparison.OrdinalIgnoreCase)) result.Errors.Add("数据集类型与定义 sourceType 不匹配。");
            var normalized = NormalizeDatasetType(datasetType);
            // FILE datasets need no connection. Every other type must have one whose type matches.
            if (normalized != "FILE")
            {
                if (source == null) result.Errors.Add("该数据集类型必须选择数据连接。");
                else
                {
                    // SQL datasets need a SQLSERVER connection. ERP and STORED_PROCEDURE datasets
                    // need a connection of the same name.
                    var expectedConnection = normalized == "SQL" ? "SQLSERVER" : normalized;
                    if (!string.Equals(expectedConnection, source.SourceType, StringComparison.OrdinalIgnoreCase)) result.Errors.Add("数据集类型与数据连接类型不匹配。");
                    else if (normalized == "ERP")
                    {
                        JObject parsed;
                        // A second parse is needed for the ERP checks. If it fails, only the
                        // generic validator's errors and the sourceType mismatch remain.
                        try { parsed = JObject.Parse(definitionJson); } catch { parsed = null; }
                        if (parsed != null)
                        {
                            foreach (var error in _erpModules.ValidateDefinition(source, parsed)) result.Errors.Add(error);
                            ValidateErpDetailReference(actor, source, parsed, result);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Applies only to erpDetail queries whose parentDatasetVersionId parses as a Guid. Other
        /// definitions return with no added errors. The parent must be an ERP version of the same
        /// team and connection, with mode "erp" and the same module and menu. It must expose the
        /// parent key field, and its parameter set must match the detail's.
        /// </summary>
        private void ValidateErpDetailReference(BigScreenActor actor, DataSourceSecretDto source, JObject definition, DatasetDefinitionValidationResult result)
        {
            var query = definition["query"] as JObject; if (query == null || !string.Equals((string)query["mode"], "erpDetail", StringComparison.OrdinalIgnoreCase)) return;
            Guid parentId; if (!Guid.TryParse((string)query["parentDatasetVersionId"], out parentId)) return;
            var parent = _repository.GetDatasetVersion(parentId, actor.TeamId);
            if (parent == null) { result.Errors.Add("ERP 模块明细主数据集版本不存在或不属于当前团队。"); return; }
            if (!string.Equals(parent.DatasetType, "ERP", StringComparison.OrdinalIgnoreCase) || parent.DataSourceId != source.DataSourceId)
            { result.Errors.Add("ERP 模块明细必须引用同一连接的 ERP 主数据集。"); return; }
            JObject parentDefinition;
            try { parentDefinition = JObject.Parse(parent.DefinitionJson); }
            catch { result.Errors.Add("ERP 模块明细主数据集定义无效。"); return; }
            var parentQuery = parentDefinition["query"] as JObject ?? new JObject();
            // menuId is compared with null treated as empty, so a parent and detail that both lack
            // a menu still match.
            if (!string.Equals((string)parentQuery["mode"], "erp", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals((string)parentQuery["moduleId"], (string)query["moduleId"], StringComparison.OrdinalIgnoreCase) ||
                !string.Equals((string)parentQuery["menuId"] ?? string.Empty, (string)query["menuId"] ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                result.Errors.Add("ERP 模块明细主数据集必须是同一模块的主查询。");
            var keyField = ((string)query["parentKeyField"] ?? string.Empty).Trim();
            // The key field is matched by name, ignoring case, among the parent's declared fields.
            // A missing field list means no key is found.
            var hasKey = ((JArray)parentDefinition["fields"] ?? new JArray()).OfType<JObject>()
                .Any(field => string.Equals((string)field["name"], keyField, StringComparison.OrdinalIgnoreCase));
            if (!hasKey) result.Errors.Add("ERP 模块明细主数据集未包含主键字段 " + keyField + "。");
            var parentParameters = ParameterTypes(parentDefinition);
            var detailParameters = ParameterTypes(definition);
            // Names and types must match exactly in both directions. For example, parent
            // {region:string, year:int} and detail {Region:string, year:int} pass, because names
            // ignore case. A detail with only {region:string} fails on the count.
            if (parentParameters.Count != detailParameters.Count || parentParameters.Any(item =>
                !detailParameters.ContainsKey(item.Key) || !string.Equals(detailParameters[item.Key], item.Value, StringComparison.OrdinalIgnoreCase)))
                result.Errors.Add("ERP 模块明细参数必须继承主数据集的参数定义。");
        }

        /// <summary>
        /// Builds a case-insensitive map from parameter name to type. Blank names are skipped, a
        /// missing type counts as "string", and a later duplicate name overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> ParameterTypes(JObject definition)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in ((JArray)definition["parameters"] ?? new JArray()).OfType<JObject>())
            {
                var name = ((string)parameter["name"] ?? string.Empty).Trim(); if (name.Length == 0) continue;
                values[name] = ((string)parameter["type"] ?? "string").Trim();
            }
            return values;
        }

        private static void DemandValid(DatasetDefinitionValidationResult result)
        {
            // All collected errors are joined into one exception message with a full-width
            // semicolon.
            if (!result.IsValid) throw new BigScreenValidationException(string.Join("；", result.Errors.ToArray()));
        }

        private void NormalizeDataSource(CreateDataSourceCommand command)
        {
            if (command == null) throw new BigScreenValidationException("请求体不能为空。");
            command.Name = ValidateName(command.Name, "数据连接");
            // Types are matched after trimming and upper-casing, so " sqlserver " is accepted as
            // SQLSERVER.
            command.SourceType = (command.SourceType ?? string.Empty).Trim().ToUpperInvariant();
            var supported = new[] { "ERP", "SQLSERVER", "FILE", "STORED_PROCEDURE" };
            if (!supported.Contains(command.SourceType)) throw new BigScreenValidationException("不支持的数据连接类型。");
            JObject config;
            try { config = JObject.Parse(string.IsNullOrWhiteSpace(command.ConfigJson) ? "{}" : command.ConfigJson); }
            catch { throw new BigScreenValidationException("数据连接配置不是有效 JSON。"); }
            var secretNames = new[] { "password", "secret", "token", "connectionstring" };
            // Scans every property at any depth. A name equal to one of these, ignoring case, is
            // rejected, so {"auth":{"Password":"x"}} fails while "passwordHint" passes.
            if (config.DescendantsAndSelf().OfType<JProperty>().Any(property => secretNames.Contains(property.Name.ToLowerInvariant()))) throw new BigScreenValidationException("ConfigJson 不得包含密码、令牌或连接字符串。");
            // Stores the configuration re-serialised in compact form.
            command.ConfigJson = config.ToString(Formatting.None);
        }

        private byte[] EncryptSecret(string sourceType, string secret, bool required)
        {
            // Both SQLSERVER and STORED_PROCEDURE connections count as SQL Server and need a
            // credential when required is true.
            var isSqlServer = string.Equals(sourceType, "SQLSERVER", StringComparison.OrdinalIgnoreCase) || string.Equals(sourceType, "STORED_PROCEDURE", StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(secret)) { if (required && isSqlServer) throw new BigScreenValidationException("SQL Server 数据连接必须提供只读连接凭据。"); return null; }
            // Any exception from the protector is turned into a validation error, so the
            // underlying cause is not passed to the caller.
            try { return _secretProtector.Protect(secret); }
            catch (Exception) { throw new BigScreenValidationException("无法使用部署证书加密连接凭据。"); }
        }

        private static string NormalizeDatasetType(string value)
        {
            var result = (value ?? string.Empty).Trim().ToUpperInvariant();
            // SQLSERVER is accepted as an alias and stored as SQL.
            if (result == "SQLSERVER") result = "SQL";
            if (!new[] { "ERP", "SQL", "FILE", "STORED_PROCEDURE" }.Contains(result)) throw new BigScreenValidationException("不支持的数据集类型。");
            return result;
        }

        private static string DefinitionSourceType(string datasetType)
        {
            // The default branch serves only ERP, because NormalizeDatasetType throws for any
            // other unsupported value.
            switch (NormalizeDatasetType(datasetType))
            {
                case "SQL": return "sqlServer";
                case "STORED_PROCEDURE": return "storedProcedure";
                case "FILE": return "file";
                default: return "erp";
            }
        }

        private static string ValidateName(string value, string label)
        {
            var result = (value ?? string.Empty).Trim();
            // The length is counted after trimming, so a name of only spaces is rejected.
            if (result.Length == 0 || result.Length > 200) throw new BigScreenValidationException(label + "名称长度必须为 1–200 个字符。");
            return result;
        }

        private static BigScreenServiceException MapUniqueName(Exception exception, string message)
        {
            // A message containing "UX_P_BI2_" or "duplicate" becomes a DUPLICATE_NAME conflict.
            // Any other exception is thrown from inside this method, so the caller's throw is
            // never reached.
            if (exception.Message.IndexOf("UX_P_BI2_", StringComparison.OrdinalIgnoreCase) >= 0 || exception.Message.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0) return new BigScreenConflictException("DUPLICATE_NAME", message);
            throw exception;
        }

        private static HashSet<Guid> ParseManifest(string json)
        {
            // Reads datasetVersionIds from the manifest. A null manifest or missing key gives an
            // empty set, and entries that do not parse as a Guid are dropped.
            var root = JObject.Parse(json ?? "{}"); var tokens = root["datasetVersionIds"] ?? new JArray();
            return new HashSet<Guid>(tokens.Values<string>().Select(value => { Guid result; return Guid.TryParse(value, out result) ? result : Guid.Empty; }).Where(value => value != Guid.Empty));
        }

        /// <summary>
        /// A null expiry means the link never expires and is allowed.
        /// </summary>
        private static void DemandFutureExpiry(DateTime? expiresAt) { if (expiresAt.HasValue && expiresAt.Value <= DateTime.UtcNow) throw new BigScreenValidationException("分享链接有效期必须晚于当前时间。"); }
        /// <summary>
        /// SHA-256 over the UTF-8 text always gives 32 bytes. Null hashes the same as an empty
        /// string.
        /// </summary>
        private static byte[] Checksum(string value) { using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)); }
        private static byte[] Checksum(byte[] value) { using (var sha = SHA256.Create()) return sha.ComputeHash(value ?? new byte[0]); }
        /// <summary>
        /// Path.GetFileName keeps only the final segment, so "reports/a.csv" becomes "a.csv". The
        /// result must be 1 to 260 characters long.
        /// </summary>
        private static string SafeFileName(string value) { var result = Path.GetFileName(value ?? string.Empty); if (result.Length == 0 || result.Length > 260) throw new BigScreenValidationException("上传文件名无效。"); return result; }
        /// <summary>
        /// Base64 of a 32-byte SHA-256 digest is always 44 characters, which keeps cache keys a
        /// fixed size.
        /// </summary>
        private static string Hash(string value) { return Convert.ToBase64String(Checksum(value)); }
    }
}
