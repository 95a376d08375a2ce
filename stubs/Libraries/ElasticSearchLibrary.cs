// Stand-in for the maker's Alvedor.ElasticSearch.Library (not served by any registry) and for the
// Elasticsearch cluster it talks to, which can't be had here: an in-memory cluster per host and
// port, shared by every IndexService and ManagementService for that host and port. No Logstash
// feeds it, so its indices hold no documents.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alvedor.ElasticSearch.Library.Model.Dto.Config;
using Alvedor.ElasticSearch.Library.Model.Dto.Documents;
using Index = Alvedor.ElasticSearch.Library.Model.Enums.Index;
using Alvedor.ElasticSearch.Library.Services.Contracts;
using Newtonsoft.Json.Linq;

namespace Alvedor.ElasticSearch.Library.Model.Enums
{
    /// <summary>The searchable indices; the alias of each is its lower-case name.</summary>
    public enum Index
    {
        Aktivitaeten,
        Adressen,
        Artikel,
        Archiv
    }

    public enum UniqueDatabaseGroup
    {
        aktivitaetenmanagement,
        adressen,
        artikel,
        referenzdaten,
        archivdaten,
        archiv_blobs
    }
}

namespace Alvedor.ElasticSearch.Library.Model.Dto.Documents
{
    public abstract class DtoDocument { }
    public class DtoAktivitaet : DtoDocument { }
    public class DtoAdresse : DtoDocument { }
    public class DtoArtikel : DtoDocument { }
    public class DtoArchiv : DtoDocument { }
}

namespace Alvedor.ElasticSearch.Library.Model.Dto.Config
{
    public class DtoDiskWatermarkConfig
    {
        public string Low { get; set; }
        public string High { get; set; }
        public string FloodStage { get; set; }
    }
}

namespace Alvedor.ElasticSearch.Library.Services.Contracts
{
    public interface IIndexService
    {
        Task<string> CreateIndexAsync(Index alias);
        Task CreateOrUpdateAliasAsync(Index alias);
        Task<bool> IsPendingReindexCompleteAsync<TDocument>(Index alias) where TDocument : DtoDocument;
        Task<long> CountAsync<TDocument>(Index alias) where TDocument : DtoDocument;
        Task<long> CountInvalidDocumentsAsync<TDocument>(Index alias) where TDocument : DtoDocument;
        Task<bool> IsNonSearchIndexOlderThanAsync<TDocument>(Index alias, TimeSpan age, long expectedDocuments) where TDocument : DtoDocument;
        Task DeleteObsoleteIndicesAsync(Index alias, int keep);
        Task<long?> GetTemplateV2VersionAsync(Index alias);
        Task PutTemplateV2Async(Index alias, string template);
    }

    public interface IManagementService
    {
        Task ChangePasswordAsync(string user, string password);
        Task ChangeDiskWatermarksAsync(DtoDiskWatermarkConfig watermarks);
    }
}

namespace Alvedor.ElasticSearch.Library.Services
{
    public class StoredIndex
    {
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public long Documents { get; set; }
    }

    /// <summary>The state of the stand-in cluster at one host and port.</summary>
    public class Cluster
    {
        /// <summary>
        /// The clusters live only in this process's memory, so every index, alias, template,
        /// password and watermark setting is gone when it ends, unlike an Elasticsearch cluster,
        /// which keeps them on disk. Nothing sets StoredIndex.Documents, so every count stays 0.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Cluster> Clusters = new ConcurrentDictionary<string, Cluster>();

        public static Cluster Get(string host, string port) => Clusters.GetOrAdd(host + ":" + port, _ => new Cluster());

        public Dictionary<Index, List<StoredIndex>> Indices { get; } = Enum.GetValues<Index>().ToDictionary(i => i, _ => new List<StoredIndex>());
        internal Dictionary<Index, int> Counters { get; } = new Dictionary<Index, int>();
        public Dictionary<Index, StoredIndex> Aliases { get; } = new Dictionary<Index, StoredIndex>();
        public Dictionary<Index, string> Templates { get; } = new Dictionary<Index, string>();
        public Dictionary<string, string> Passwords { get; } = new Dictionary<string, string>();
        public DtoDiskWatermarkConfig Watermarks { get; set; }

        internal StoredIndex Newest(Index alias) => Indices[alias].LastOrDefault();
    }

    public class IndexService : IIndexService
    {
        private readonly Cluster _cluster;

        public IndexService(string host, string port, string user, string password, string certificateFingerprint)
        {
            // User, password and certificate fingerprint are ignored: no request is authenticated
            // and no certificate is checked, so wrong credentials never fail here as they would
            // against an Elasticsearch cluster with security on.
            _cluster = Cluster.Get(host, port);
        }

        public Task<string> CreateIndexAsync(Index alias)
        {
            lock (_cluster)
            {
                _cluster.Counters[alias] = _cluster.Counters.GetValueOrDefault(alias) + 1;
                var index = new StoredIndex { Name = $"{alias.ToString().ToLower()}_{_cluster.Counters[alias]}", Created = DateTime.UtcNow };
                _cluster.Indices[alias].Add(index);
                return Task.FromResult(index.Name);
            }
        }

        public Task CreateOrUpdateAliasAsync(Index alias)
        {
            lock (_cluster)
            {
                var newest = _cluster.Newest(alias);
                if (newest != null)
                    _cluster.Aliases[alias] = newest;
            }
            return Task.CompletedTask;
        }

        public Task<bool> IsPendingReindexCompleteAsync<TDocument>(Index alias) where TDocument : DtoDocument
        {
            lock (_cluster)
            {
                var newest = _cluster.Newest(alias);
                var current = _cluster.Aliases.GetValueOrDefault(alias);
                return Task.FromResult(newest != null && newest != current && newest.Documents >= (current?.Documents ?? 0));
            }
        }

        public Task<long> CountAsync<TDocument>(Index alias) where TDocument : DtoDocument =>
            Task.FromResult(_cluster.Aliases.GetValueOrDefault(alias)?.Documents ?? 0);

        // The stand-in stores no documents, so none of them lacks a tenant.
        public Task<long> CountInvalidDocumentsAsync<TDocument>(Index alias) where TDocument : DtoDocument => Task.FromResult(0L);

        public Task<bool> IsNonSearchIndexOlderThanAsync<TDocument>(Index alias, TimeSpan age, long expectedDocuments) where TDocument : DtoDocument
        {
            lock (_cluster)
            {
                var newest = _cluster.Newest(alias);
                return Task.FromResult(newest != null && newest != _cluster.Aliases.GetValueOrDefault(alias)
                                       && newest.Created < DateTime.UtcNow - age && newest.Documents >= expectedDocuments);
            }
        }

        public Task DeleteObsoleteIndicesAsync(Index alias, int keep)
        {
            lock (_cluster)
            {
                var indices = _cluster.Indices[alias];
                var current = _cluster.Aliases.GetValueOrDefault(alias);
                indices.RemoveAll(i => i != current && indices.IndexOf(i) < indices.Count - keep);
            }
            return Task.CompletedTask;
        }

        public Task<long?> GetTemplateV2VersionAsync(Index alias)
        {
            lock (_cluster)
            {
                var template = _cluster.Templates.GetValueOrDefault(alias);
                return Task.FromResult(template == null ? null : JObject.Parse(template)["version"]?.Value<long?>());
            }
        }

        public Task PutTemplateV2Async(Index alias, string template)
        {
            // The template is stored as given, without the validation Elasticsearch applies when
            // an index template is put, so a body that Elasticsearch would reject is accepted
            // here.
            lock (_cluster)
                _cluster.Templates[alias] = template;
            return Task.CompletedTask;
        }
    }

    public class ManagementService : IManagementService
    {
        private readonly Cluster _cluster;

        public ManagementService(string host, string port, string user, string password)
        {
            _cluster = Cluster.Get(host, port);
        }

        public Task ChangePasswordAsync(string user, string password)
        {
            lock (_cluster)
                _cluster.Passwords[user] = password;
            return Task.CompletedTask;
        }

        public Task ChangeDiskWatermarksAsync(DtoDiskWatermarkConfig watermarks)
        {
            // The watermarks are stored without being checked, while Elasticsearch rejects
            // watermark values it cannot parse.
            lock (_cluster)
                _cluster.Watermarks = watermarks;
            return Task.CompletedTask;
        }
    }
}
