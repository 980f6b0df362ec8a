/*
 * Acts as the Oasis LMF host, taking its exposure items and result conduits from
 * OasisLMFParameters. It counts as ready once both parameter halves exist. With no external file
 * given, it falls back to hail with fixed CSV paths for items and results. Before internal
 * parameters are built, it makes sure a SQLite result database file exists.
 */
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using System;
using System.Data.SQLite;
using System.IO;

namespace Risk.Platform.Core.Hosts
{
    public class OasisLMFCalculator : HostCalculator<OasisLMFParameters>
    {
        public OasisLMFCalculator() : base() { }
        public OasisLMFCalculator(HostCalculationParameters<OasisLMFParameters> parameters) : base(parameters) { }

        /// <summary>
        /// Used only when GenerateParameters gets no external file; every other field keeps its
        /// default value.
        /// </summary>
        protected override OasisLMFParameters GenerateExternalParameters()
        {
            return new OasisLMFParameters
            {
                Peril = EnumPeril.Hail,
                ItemConduit = new ConduitService(EnumDbBrand.FlatFileReader, @"D:\OASIS\input\rf\canonical\items.csv"),
                ResultConduit = new ConduitService(EnumDbBrand.FlatFileWriter, @"D:\OASIS\input\rf\canonical\result.csv")
            };
        }

        protected override ConduitService GetExposureConduit()
        {
            return this.Parameters.ExternalParameters.ItemConduit;
        }

        protected override ConduitService GetResultConduit()
        {
            return this.Parameters.ExternalParameters.ResultConduit;
        }

        public override bool IsReady()
        {
            return Parameters != null && Parameters.ExternalParameters != null && Parameters.InternalParameters != null;
        }

        /// <summary>
        /// Does nothing unless the result conduit is SQLite. For SQLite it creates an empty
        /// database file at the data source named in the connection string, if none exists yet. Any
        /// error while creating it is swallowed, and a null ResultConduit throws.
        /// </summary>
        protected override void InitialiseExternalConduits()
        {
            if (Parameters.ExternalParameters.ResultConduit.DbBrand != EnumDbBrand.Sqlite) return;
            var conStr = new SQLiteConnectionStringBuilder(Parameters.ExternalParameters.ResultConduit.ConnectionString);
            if (Parameters.ExternalParameters.ResultConduit.DbBrand == EnumDbBrand.Sqlite)
            {
                try
                {
                    if (!File.Exists(conStr.DataSource))
                    {
                        SQLiteConnection.CreateFile(conStr.DataSource);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
