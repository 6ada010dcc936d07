/*
 * Builds an IEMCReader and IEMCWriter over one shared records repository, either once through the
 * static Create or lazily through a factory instance that caches its results. The static Create
 * checks that both connection strings are non-empty and picks a real or ersatz measurer provider
 * from useMetrics. It then builds the repository and returns the reader, the writer and that
 * provider together. The instance getters share one lock, and the first of them to find its field
 * empty runs the private Create, which fills the repository, reader and writer at once. CreateRepo
 * picks the repository class from GlobalSwitcher, and BSON class maps are registered before any
 * repository is built.
 */
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Services.Interfaces;
using RENRILIO.CoreLib.Services.Repositories;

using SM.Measurer;
using SM.Measurer.Services;

using MongoDB.Bson.Serialization;
using MongoDB.Driver;

using Microsoft.Extensions.Logging;

using System;
using System.Text;

namespace RENRILIO.CoreLib.Services
{
    public class RENRILIOFactory
    {
        /// <summary>
        /// Being static readonly and set to Mongo, this makes CreateRepo build
        /// RENRILIORecordsRepositoryMongo for every factory in the process, so the Tarantool string
        /// is read only in the Common branch.
        /// </summary>
        public static readonly RENRILIORecordsRepository.RepoType GlobalSwitcher = RENRILIORecordsRepository.RepoType.Mongo;

        /// <summary>
        /// The constructor stores both strings without checks, so an instance accepts empty strings
        /// that the static Create rejects.
        /// </summary>
        public class Settings
        {
            public readonly string TarantoolConnectionString;
            public readonly string MongoDbConnectionString;

            public Settings(string tarantoolConnectionString,
                string mongoDbConnectionString)
            {
                this.TarantoolConnectionString = tarantoolConnectionString;
                this.MongoDbConnectionString = mongoDbConnectionString;
            }
        }

        private readonly Settings _settings;

        /// <summary>
        /// These three fields stay null until a getter first runs Create, which sets all of them
        /// under _locker.
        /// </summary>
        private IEMCReader _reader;

        private IEMCWriter _writer;

        private RENRILIORecordsRepository _repo;

        private readonly object _locker = new object();
        private readonly IMeasurerProvider _measurerProvider;
        private readonly ILoggerFactory _loggerFactory;

        public RENRILIOFactory(Settings settings,
            IMeasurerProvider measurerProvider,
            ILoggerFactory loggerFactory)
        {
            _settings = settings;
            _measurerProvider = measurerProvider;
            _loggerFactory = loggerFactory;
        }

        //Статическая функция для удобства, 
        //чтобы не создавать объект фабрику только для того что бы получить считывающий объект
        public static (IEMCReader reader, IEMCWriter writer, IMeasurerProvider measurerProvider) Create(
            string tarantoolConnectionString,
            string mongoDbConnectionString,
            bool useMetrics,
            ILoggerFactory loggerFactory = null)
        {
            // Both strings must be non-empty even though only the Mongo one is read under the
            // current switch; otherwise control falls through to the exception below.
            if (!string.IsNullOrEmpty(tarantoolConnectionString) && !string.IsNullOrEmpty(mongoDbConnectionString))
            {
                MapClassesIfNeed();

                IMeasurerProvider measurerProvider;

                // The chosen provider is passed to the repository and also returned, so the caller
                // measures with the same provider.
                if (useMetrics)
                    measurerProvider = new MeasurerProvider();
                else measurerProvider = new ErsatzMeasurerProvider();

                var repo = CreateRepo(tarantoolConnectionString, mongoDbConnectionString, measurerProvider);

                // With no loggerFactory these stay null, and the reader and writer are built with
                // null loggers.
                ILogger<RENRILIOReader> logger = null;
                ILogger<RENRILIOWriter> loggerWriter = null;

                if (loggerFactory != null)
                {
                    logger = loggerFactory.CreateLogger<RENRILIOReader>();
                    loggerWriter = loggerFactory.CreateLogger<RENRILIOWriter>();
                }

                var reader = new RENRILIOReader(repo, logger);
                var writer = new RENRILIOWriter(repo, loggerWriter);

                return (reader, writer, measurerProvider);
            }

            // The message gains one sentence per empty string, e.g. an empty Tarantool string
            // alone gives "Uncorrect connection string! Tarantool connection string is null or
            // empty!".
            StringBuilder sb = new StringBuilder("Uncorrect connection string!");

            if (string.IsNullOrEmpty(tarantoolConnectionString))
                sb.Append(" Tarantool connection string is null or empty!");


            if (string.IsNullOrEmpty(mongoDbConnectionString))
                sb.Append(" MongoDB connection string is null or empty!");

            throw new ApplicationException(sb.ToString());
        }

        public IEMCReader GetReader()
        {
            lock (_locker)
            {
                if (_reader != null)
                    return _reader;

                // Create rebuilds the repository and the writer as well, so the reader and the
                // writer keep sharing one repository.
                Create();

                if (_reader != null)
                    return _reader;

                throw new Exception("IEMCReader creation failed!");
            }
        }

        public IEMCWriter GetWriter()
        {
            lock (_locker)
            {
                if (_writer != null)
                    return _writer;

                Create();

                if (_writer != null)
                    return _writer;

                throw new Exception("IEMCWriter creation failed!");
            }
        }

        internal RENRILIORecordsRepository GetRepo()
        {
            lock (_locker)
            {
                if (_repo != null)
                    return _repo;

                Create();

                if (_repo != null)
                    return _repo;

                throw new Exception("RENRILIORecordsRepository creation failed!");
            }
        }

        /// <summary>
        /// The maps are registered before the repository exists so the custom id serializers are in
        /// place before the driver first serializes a record.
        /// </summary>
        private void Create()
        {
            MapClassesIfNeed();

            _repo = CreateRepo(_settings.TarantoolConnectionString, _settings.MongoDbConnectionString, _measurerProvider);

            _reader = new RENRILIOReader(_repo, _loggerFactory.CreateLogger<RENRILIOReader>());
            _writer = new RENRILIOWriter(_repo, _loggerFactory.CreateLogger<RENRILIOWriter>());
        }

        internal static RENRILIORecordsRepository CreateRepo(string tntCnnStr, string mongoCnnStr,
            IMeasurerProvider measurerProvider)
        {
            switch (GlobalSwitcher)
            {
                case RENRILIORecordsRepository.RepoType.Common:
                    var mongo = new MongoClient(mongoCnnStr);

                    // MapClassesIfNeed checks IsClassMapRegistered first, so the repeated calls
                    // from both Create methods and from here register only once.
                    MapClassesIfNeed();

                    // This branch pairs a BoxFactory built on the Tarantool string with the Mongo
                    // client.
                    return new RENRILIORecordsRepository(
                        new BoxFactory(tntCnnStr), measurerProvider, mongo);
                // The default label shares the Mongo case, so any RepoType other than Common
                // builds the Mongo repository.
                default:
                case RENRILIORecordsRepository.RepoType.Mongo:

                    var mongoClient = new MongoClient(mongoCnnStr);

                    MapClassesIfNeed();

                    return new RENRILIORecordsRepositoryMongo(
                        measurerProvider, mongoClient);
            }
        }

        /// <summary>
        /// The mappings are registered only once per process, because the BSON class map registry
        /// is global and a second registration of the same type throws. The id fields need custom
        /// serializers so that RENRILIOId is stored in its own format rather than through automap.
        /// </summary>
        internal static void MapClassesIfNeed()
        {
            // TryRegisterClassMap registers atomically, so two threads arriving at the same time
            // do not both register.
            if (!BsonClassMap.IsClassMapRegistered(typeof(RENRILIORecord)))
            {
                BsonClassMap.TryRegisterClassMap<RENRILIORecord>(cm =>
                {
                    cm.AutoMap();

                    cm.GetMemberMap(c => c.Id).SetSerializer(new RENRILIOId.Serilizer());
                    cm.GetMemberMap(c => c.EndId).SetSerializer(new RENRILIOId.Serilizer());
                    cm.GetMemberMap(c => c.StartId).SetSerializer(new RENRILIOId.SerilizerNullable());
                    cm.GetMemberMap(c => c.ParentId).SetSerializer(new RENRILIOId.SerilizerNullable());
                    cm.GetMemberMap(c => c.HeaderId).SetSerializer(new RENRILIOId.Serilizer());
                    cm.GetMemberMap(c => c.ParsingPromt).SetSerializer(new ParsingPromt.Serilizer());
                });
            }

            // Only RecordId on the status change log needs a custom serializer; its other members
            // keep the automapped defaults.
            if (!BsonClassMap.IsClassMapRegistered(typeof(RENRILIORecordStatusChangeLog)))
            {
                BsonClassMap.TryRegisterClassMap<RENRILIORecordStatusChangeLog>(cm =>
                {
                    cm.AutoMap();

                    cm.GetMemberMap(c => c.RecordId).SetSerializer(new RENRILIOId.Serilizer());
                });
            }
        }
    }
}
