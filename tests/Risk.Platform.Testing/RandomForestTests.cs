/*
 * Loads a small PMML forest into MultiaryRandomForest and checks how it scores a bushfire feature
 * set. The PMML text holds three regression trees, each testing one kind of predicate, and a
 * fourth segment guarded by False. The aggregation method is written into the text before each
 * load. The tests compare averaged and majority-vote results with leaf scores traced by hand, and
 * check that an unknown method fails at load time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Calculators.ML;
using Xunit;

namespace Risk.Platform.Testing
{
    public class RandomForestTests
    {
        // Aspect categories as FireAus3Calculator.CategorySetToByte numbers them: bit i for Aspects[i]
        static readonly List<string> Aspects = new List<string> { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        /// <summary>
        /// Sets the bit for each aspect's index in Aspects, so {N, NE, NW} becomes 1 + 2 + 128 =
        /// 131.
        /// </summary>
        static byte CategorySetToByte(IEnumerable<string> cats) => (byte)cats.Sum(c => 1 << Aspects.IndexOf(c));

        // Three trees that count, and one behind a False segment predicate that must never count.
        const string Pmml = @"<?xml version=""1.0""?>
<PMML version=""4.4"" xmlns=""http://www.dmg.org/PMML-4_4"">
  <DataDictionary numberOfFields=""5"">
    <DataField name=""loss"" optype=""continuous"" dataType=""double""/>
    <DataField name=""tree_dist"" optype=""continuous"" dataType=""double""/>
    <DataField name=""Bldg.Dist"" optype=""continuous"" dataType=""double""/>
    <DataField name=""slope_category"" optype=""continuous"" dataType=""double""/>
    <DataField name=""tree_aspect_dir"" optype=""categorical"" dataType=""string""/>
  </DataDictionary>
  <MiningModel functionName=""regression"">
    <MiningSchema>
      <MiningField name=""loss"" usageType=""predicted""/>
      <MiningField name=""tree_dist""/>
      <MiningField name=""Bldg.Dist""/>
      <MiningField name=""slope_category""/>
      <MiningField name=""tree_aspect_dir""/>
    </MiningSchema>
    <Segmentation multipleModelMethod=""METHOD"">
      <Segment id=""1""><True/><TreeModel functionName=""regression"">
        <Node score=""0""><True/>
          <Node score=""0.6""><SimplePredicate field=""tree_dist"" operator=""lessOrEqual"" value=""10""/></Node>
          <Node score=""0""><SimplePredicate field=""tree_dist"" operator=""greaterThan"" value=""10""/></Node>
        </Node>
      </TreeModel></Segment>
      <Segment id=""2""><True/><TreeModel functionName=""regression"">
        <Node score=""0""><True/>
          <Node score=""0.3"">
            <SimpleSetPredicate field=""tree_aspect_dir"" booleanOperator=""isIn""><Array n=""3"" type=""string"">""N"" ""NE"" ""NW""</Array></SimpleSetPredicate>
            <Node score=""0.6""><SimplePredicate field=""Bldg.Dist"" operator=""lessThan"" value=""500""/></Node>
            <Node score=""0.3""><True/></Node>
          </Node>
          <Node score=""0""><True/></Node>
        </Node>
      </TreeModel></Segment>
      <Segment id=""3""><True/><TreeModel functionName=""regression"">
        <Node score=""0""><True/>
          <Node score=""0.6""><SimplePredicate field=""slope_category"" operator=""equal"" value=""1""/></Node>
          <Node score=""0.15""><SimplePredicate field=""slope_category"" operator=""greaterOrEqual"" value=""4""/></Node>
          <Node score=""0""><SimplePredicate field=""slope_category"" operator=""notEqual"" value=""1""/></Node>
        </Node>
      </TreeModel></Segment>
      <Segment id=""4""><False/><TreeModel functionName=""regression"">
        <Node score=""9""><True/></Node>
      </TreeModel></Segment>
    </Segmentation>
  </MiningModel>
</PMML>";

        /// <summary>
        /// The constructor takes a path, so the PMML goes through a temporary file; finally deletes
        /// that file even when parsing throws. The forest is used after the file is gone.
        /// </summary>
        static MultiaryRandomForest Load(string method)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, Pmml.Replace("METHOD", method));
                // CategorySetToByte is passed as the converter for categorical values.
                return new MultiaryRandomForest(path, CategorySetToByte);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The aspect is passed as its index in Aspects, not as text.
        /// </summary>
        static BushfireFeatureSet Features(double treeDist, double bldgDist, double slopeCategory, string aspect) => new BushfireFeatureSet
        {
            NumericalFeatures = new Dictionary<string, double> { ["tree_dist"] = treeDist, ["bldg_dist"] = bldgDist, ["slope_category"] = slopeCategory },
            CategoricalFeatures = new Dictionary<string, int> { ["tree_aspect_dir"] = Aspects.IndexOf(aspect) }
        };

        [Theory]
        // leaves reached by trees 1, 2, 3
        [InlineData(5, 100, 1, "N", 0.6)]    // 0.6, 0.6 (isIn, lessThan), 0.6 (equal)
        [InlineData(5, 3000, 1, "NE", 0.5)]  // 0.6, 0.3 (isIn, True fallback), 0.6
        [InlineData(50, 100, 5, "NW", 0.25)] // 0 (greaterThan), 0.6, 0.15 (greaterOrEqual)
        [InlineData(50, 3000, 3, "N", 0.1)]  // 0, 0.3, 0 (notEqual)
        [InlineData(50, 100, 2, "S", 0)]     // 0, 0 (not in the set), 0
        public void Average_ScoresTheLeavesThePredicatesLeadTo(double treeDist, double bldgDist, double slopeCategory, string aspect, double expected)
        {
            var forest = Load("average");
            var input = Features(treeDist, bldgDist, slopeCategory, aspect);
            // Averaged over the three trees, the NE row gives (0.6 + 0.3 + 0.6) / 3 = 0.5. Segment
            // 4's score of 9 would raise any of these values, so a match shows the segment is left
            // out. The second argument, 1 or 4, must not change the result.
            Assert.Equal(expected, forest.Compute(input, 1), 9);
            Assert.Equal(expected, forest.Compute(input, 4), 9);
        }

        [Fact]
        public void MajorityVote_TakesTheCommonestLeaf_UntilOverriddenToAverage()
        {
            var forest = Load("majorityVote");
            var input = Features(5, 3000, 1, "NE"); // leaves 0.6, 0.3, 0.6
            // 0.6 is the leaf of two of the three trees, so majority vote picks it over 0.3.
            Assert.Equal(0.6, forest.Compute(input, 1), 9);
            forest.OverrideAggregationMethod(EnumEnsembleAggregationMethod.Average);
            // After the override, the same leaves are averaged to 0.5.
            Assert.Equal(0.5, forest.Compute(input, 1), 9);
        }

        [Fact]
        public void UnsupportedAggregationMethod_IsRefusedOnLoad()
        {
            // max is not an accepted multipleModelMethod, so the load throws before any forest is
            // returned; the temporary file is still deleted by finally.
            Assert.Throws<NotSupportedException>(() => Load("max"));
        }
    }
}
