/*
 * Reads and edits volcano parameter sets through a single Entity Framework context created from
 * the conduit's connection string. A parameter set is a group of rows that share one Id, with one
 * row per line of business. New sets are only added to the context, so they are written when
 * UpdateChanges saves, while RemoveParamSet saves immediately.
 */
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.EFModel;
using System.Collections.Generic;
using System.Linq;

namespace Risk.Platform.DbAccess
{
    public class VolcanoDb
    {
        private readonly MultiPerilEntities _mpEntities;

        public VolcanoDb(ConduitService conServ)
        {
            _mpEntities = new MultiPerilEntities(conServ.ConnectionString);
        }

        #region Queries

        public Dictionary<int, string> GetParamSetNames()
        {
            // Distinct works on (Id, Name) pairs, so rows with the same Id but different names
            // would make ToDictionary throw.
            return _mpEntities.ParamsVolcanoes.Select(vp => new { vp.Id, vp.Name }).Distinct().ToDictionary(s => s.Id, s => s.Name);
        }

        public IEnumerable<ParamsVolcano> GetParamsById(int paramsId)
        {
            return _mpEntities.ParamsVolcanoes.Where(vp => vp.Id == paramsId);
        }

        public IEnumerable<ParamsVolcano> GetNewParamSet()
        {
            // The new Id is the current maximum plus one; for example, with Ids 1 to 4 it is 5,
            // and with no rows it is 1.
            int paramsId = !_mpEntities.ParamsVolcanoes.Any() ? 1 : _mpEntities.ParamsVolcanoes.Select(pv => pv.Id).Max() + 1;
            var paramsList = new List<ParamsVolcano>();
            // The three rows for lines of business 1, 2 and 3 share the new Id.
            var lob1Params = new ParamsVolcano { Id = paramsId, LineOfBusinessId = 1 };
            _mpEntities.ParamsVolcanoes.Add(lob1Params);
            paramsList.Add(lob1Params);
            var lob2Params = new ParamsVolcano { Id = paramsId, LineOfBusinessId = 2 };
            _mpEntities.ParamsVolcanoes.Add(lob2Params);
            paramsList.Add(lob2Params);
            var lob3Params = new ParamsVolcano { Id = paramsId, LineOfBusinessId = 3 };
            _mpEntities.ParamsVolcanoes.Add(lob3Params);
            paramsList.Add(lob3Params);
            return paramsList;
        }

        public void UpdateChanges()
        {
            _mpEntities.SaveChanges();
        }

        public void RemoveParamSet(int paramsId)
        {
            foreach (var paramSet in _mpEntities.ParamsVolcanoes.Where(vp => vp.Id == paramsId))
            {
                _mpEntities.ParamsVolcanoes.Remove(paramSet);
            }
            _mpEntities.SaveChanges();
        }
    }
    #endregion
}
