using System;
using System.IO;
using System.Linq;
using System.Text;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Xunit;

namespace Risk.Platform.Testing
{
    /// <summary>
    /// Runs the bushfire model through the Oasis path on a hand-built hazard of five feature cells,
    /// one fire and a small forest file.
    /// </summary>
    public class FireAusTests
    {
        private const string Header = "best_res,loc_id,lob_id,latitude,longitude,country_code,state,address_type,address_id,catchment_type,catchment_id,fine_type,fine_id,med_type,med_id,lrg_type,lrg_id,zone_type,zone_id,props\n";

        // Three trees on the features the calculator builds: in the burnt area or beside it, distance to the trees,
        // and the slope category between the building and its nearest trees.
        private const string Pmml = @"<?xml version=""1.0""?>
<PMML version=""4.4"" xmlns=""http://www.dmg.org/PMML-4_4"">
  <DataDictionary numberOfFields=""4"">
    <DataField name=""loss"" optype=""continuous"" dataType=""double""/>
    <DataField name=""within_ba"" optype=""categorical"" dataType=""string""/>
    <DataField name=""Tree.Dist"" optype=""continuous"" dataType=""double""/>
    <DataField name=""slope_category"" optype=""continuous"" dataType=""double""/>
  </DataDictionary>
  <MiningModel functionName=""regression"">
    <MiningSchema>
      <MiningField name=""loss"" usageType=""predicted""/>
      <MiningField name=""within_ba""/>
      <MiningField name=""Tree.Dist""/>
      <MiningField name=""slope_category""/>
    </MiningSchema>
    <Segmentation multipleModelMethod=""majorityVote"">
      <Segment id=""1""><True/><TreeModel functionName=""regression"">
        <Node score=""0""><True/>
          <Node score=""0.8""><SimpleSetPredicate field=""within_ba"" booleanOperator=""isIn""><Array n=""1"" type=""string"">""1""</Array></SimpleSetPredicate></Node>
          <Node score=""0.2""><True/></Node>
        </Node>
      </TreeModel></Segment>
      <Segment id=""2""><True/><TreeModel functionName=""regression"">
        <Node score=""0""><True/>
          <Node score=""0.4""><SimplePredicate field=""Tree.Dist"" operator=""lessOrEqual"" value=""10""/></Node>
          <Node score=""0.1""><True/></Node>
        </Node>
      </TreeModel></Segment>
      <Segment id=""3""><True/><TreeModel functionName=""regression"">
        <Node score=""0""><True/>
          <Node score=""0.6""><SimplePredicate field=""slope_category"" operator=""greaterOrEqual"" value=""4""/></Node>
        </Node>
      </TreeModel></Segment>
    </Segmentation>
  </MiningModel>
</PMML>";

        // Every item sits at latitude -33.8605, in footprint row 2388, in its own 0.001 degree feature cell:
        // vrg id, longitude, tree distance [km], grass within 20 m, direction to the trees [degrees].
        // Footprint column = (lon - 112.915) / 0.01.
        private static readonly (int Vrg, double Lon, double TreeDist, int Grass, int TreeDir)[] Cells =
        {
            (1, 150.0205, 0.005, 0, 0),   // column 3710, burnt by fire 1, trees 5 m away to the north
            (2, 150.5005, 0.005, 0, 0),   // column 3758, no fire anywhere near
            (3, 150.0405, 1.0, 0, 0),     // column 3712, burnt, no trees or grass near
            (4, 150.0105, 0.005, 0, 180), // column 3709, beside the burnt column 3710, trees to the south
            (5, 150.0605, 0.03, 1, 0),    // column 3714, burnt, grass within 20 m
        };

        /// <summary>
        /// Lazy, so the hazard database and forest file are built once and shared by both tests.
        /// </summary>
        private static readonly Lazy<ConduitService> Hazard = new Lazy<ConduitService>(() =>
        {
            // Fire 1 burns columns 3710, 3711, 3712 and 3714 of row 2388 in year 7, which is event
            // 1 with lelr 0.2. All twenty q columns are 0.5, the fire factor the expected losses
            // use.
            var sql = new StringBuilder(
                "CREATE TABLE fireaus_info_50k (event_id INTEGER, year_num INTEGER, lelr REAL); INSERT INTO fireaus_info_50k VALUES (1, 7, 0.2);" +
                "CREATE TABLE bushfire_vrg (cellid TEXT, latitude REAL, longitude REAL, vrg_id INTEGER, size REAL);" +
                "CREATE TABLE predictors_dist_to_bush (vrg_id INTEGER, sub_id INTEGER, tree_dist REAL, tree_dir INTEGER, within_20m_grass INTEGER);" +
                "CREATE TABLE predictors_bldg_density (vrg_id INTEGER, bldg_dist REAL);" +
                "CREATE TABLE predictors_aspect_slope (vrg_id INTEGER, sub_id INTEGER, half_aspect INTEGER, full_slope REAL);" +
                // both slopes face south: the trees of cell 1 stand upslope, those of cell 4 downslope
                "CREATE TABLE predictors_others (vrg_id INTEGER, area_tree_100m INTEGER, area_tree_1km INTEGER, area_grass_100m INTEGER, area_grass_1km INTEGER, half_aspect INTEGER, slope REAL, dem_tpi REAL, dem_sv REAL, dem_std REAL);" +
                "INSERT INTO predictors_others VALUES (1, 10, 100, 0, 0, 90, 20, 0, 0, 0), (4, 10, 100, 0, 0, 90, 20, 0, 0, 0);" +
                "CREATE TABLE footprint_absolute (year_num INTEGER, fire_id INTEGER, x INTEGER, y INTEGER);" +
                "INSERT INTO footprint_absolute VALUES (7, 1, 3710, 2388), (7, 1, 3711, 2388), (7, 1, 3712, 2388), (7, 1, 3714, 2388);" +
                "CREATE TABLE fireaus_event_info (year_num INTEGER, fire_id INTEGER, event_id INTEGER); INSERT INTO fireaus_event_info VALUES (7, 1, 1);" +
                "CREATE TABLE footprint_metadata (year_num INTEGER, fire_id INTEGER, " + string.Join(", ", Enumerable.Range(1, 20).Select(i => "q" + i + " REAL")) + ");" +
                "INSERT INTO footprint_metadata VALUES (7, 1" + string.Concat(Enumerable.Repeat(", 0.5", 20)) + ");");
            foreach (var c in Cells)
            {
                sql.Append($"INSERT INTO bushfire_vrg VALUES ('c{c.Vrg}', -33.8605, {c.Lon}, {c.Vrg}, 0.001);");
                // All 25 sub-cells carry the same features, so a building's sub-cell does not
                // matter. The tree distance meets the forest in metres: 0.005 km is 5 m, within
                // its 10, while 0.03 km is 30 m, past it.
                for (var sub = 0; sub < 25; sub++)
                    sql.Append($"INSERT INTO predictors_dist_to_bush VALUES ({c.Vrg}, {sub}, {c.TreeDist}, {c.TreeDir}, {c.Grass});");
            }
            var hazard = TestWorld.ModelDatabase(ModelDescriptor.FireAUS, sql.ToString());
            // Written under the fireaus folder of the hazard path with the file name the run
            // loads; its contents are the Pmml above.
            File.WriteAllText(Path.Combine(TestWorld.HazardPath, "fireaus", "vulnerability_rf_pmml_within_ba_no_x_y_250_trees.pmml"), Pmml);
            return hazard;
        });

        private static string Items()
        {
            // Fields follow Header: best_res 0, lob 1, address A{id}, and empty props whose braces
            // are doubled for interpolation.
            string Item(int id, double lon, string state) => $"0,{id},1,-33.8605,{lon},au,{state},0,A{id},,,,,,,,,,,{{}}\n";
            // Items 4 and 5 share cell 4 and differ only in state, which alone leaves 5 without
            // loss.
            return TestWorld.OasisItems(Header +
                Item(1, Cells[0].Lon, "NSW") + Item(2, Cells[1].Lon, "NSW") + Item(3, Cells[2].Lon, "NSW") +
                Item(4, Cells[3].Lon, "NSW") + Item(5, Cells[3].Lon, "QLD") + Item(6, Cells[4].Lon, "NSW") +
                Item(7, 150.0805, "NSW"), // outside every feature cell
                "origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n" +
                string.Concat(Enumerable.Range(1, 7).Select(i => $"{i},,1,100000,,1,,AUD\n")));
        }

        [Fact]
        public void OasisRunLosesInAndBesideTheBurntAreaNearBushOrGrass()
        {
            var rows = TestWorld.RunOasis(Hazard.Value, Items(), TestWorld.Parameters(EnumPeril.Bushfire));

            // the forest's mean (the damage model overrides the file's majority vote) times the fire's factor 0.5
            var expected = new[]
            {
                ("1", 100000 * (0.8 + 0.4 + 0.6) / 3 * 0.5), // burnt, 5 m from trees upslope
                ("4", 100000 * (0.2 + 0.4 + 0.0) / 3 * 0.5), // beside the burnt area (ember attack), trees downslope
                ("6", 100000 * (0.8 + 0.1 + 0.0) / 3 * 0.5), // burnt, grass but no trees near
            };
            // none outside every footprint (2), far from trees and grass (3), beside the burnt area in Queensland (5),
            // or outside the feature grid (7)
            Assert.Equal(expected.Select(e => e.Item1), rows.Select(r => r.ItemId).Distinct().OrderBy(i => i));
            Assert.All(rows, r => Assert.Equal(1, r.EventId));
            // Segment 3 has no default child, so it scores 0 wherever slope_category is below 4,
            // as for items 4 and 6.
            foreach (var (item, loss) in expected)
            {
                // Each item with a loss has samples 1 and 2, with the same loss in both.
                Assert.Equal(new[] { 1, 2 }, rows.Where(r => r.ItemId == item).Select(r => r.Sidx).OrderBy(s => s));
                Assert.All(rows.Where(r => r.ItemId == item), r => Assert.Equal(loss, r.Loss, 0));
            }
        }

        [Fact]
        public void DemandSurgeAddsTheEventsLelr()
        {
            var parameters = TestWorld.Parameters(EnumPeril.Bushfire);
            parameters.IncludePostLossAmplification = true;
            // Item 1 scores (0.8 + 0.4 + 0.6) / 3 = 0.6, times the fire factor 0.5 and 1 + 0.2 for
            // the lelr: 100000 * 0.6 * 0.5 * 1.2 = 36000.
            var rows = TestWorld.RunOasis(Hazard.Value, Items(), parameters);
            // item 1 is outside every metropolitan region, so the whole lelr of fire 1 (0.2) adds to its ground-up loss
            Assert.Equal(100000 * 0.6 * 0.5 * 1.2, rows.Single(r => r.ItemId == "1" && r.Sidx == 1).Loss, 0);
        }
    }
}
