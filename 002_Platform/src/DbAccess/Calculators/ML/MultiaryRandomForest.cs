/*
 * Loads a tree-ensemble PMML model from an XML file and scores feature sets with it. The
 * constructor binds the root's default namespace to a pmml prefix and reads the field definitions,
 * the segmentation's aggregation method and every segment's tree, building nodes and predicates
 * recursively. Compute splits the trees into groups and evaluates the groups in parallel. It
 * collects one leaf score for each tree whose segment predicate holds and combines the scores by
 * average or majority vote.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Threading.Tasks;

namespace Risk.Platform.DbAccess.Calculators.ML
{
	public class MultiaryRandomForest : MLVulnerability
	{
		private string _filePath;
		private ConcurrentBag<MLTree> Forest;
		private EnumEnsembleAggregationMethod _aggregationMethod;
		public Dictionary<string, FeatureFieldInfo> Fields { get; private set; }
		/// <summary>
		/// Turns the category list of a SimpleSetPredicate into one byte. It must be supplied when
		/// the model contains isIn set predicates, because it is invoked without a null check.
		/// </summary>
		private readonly Func<IEnumerable<string>, byte> _categorySetToByte;
		public MultiaryRandomForest(string filePath, Func<IEnumerable<string>, byte> categorySetToByte = null)
		{
			_filePath = filePath;
			_categorySetToByte = categorySetToByte;
			var xmlDoc = new XmlDocument();
			// With no resolver, external resources referenced by the file are not fetched during
			// Load.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(filePath);
			var root = xmlDoc.DocumentElement;
			var xmlns = new XmlNamespaceManager(xmlDoc.NameTable);
			// XPath does not match default-namespace elements by bare name, so the root's xmlns
			// value is bound to the pmml prefix used in every query below. A root without an xmlns
			// attribute makes this line throw.
			var rootNamespace = root.Attributes["xmlns"].Value;
			xmlns.AddNamespace("pmml", rootNamespace);
			GetFields(root, xmlns);
			var xmlSegmantation = root.SelectSingleNode("pmml:MiningModel/pmml:Segmentation", xmlns);
			_aggregationMethod = Utils.ToAggregationMethod(xmlSegmantation.Attributes["multipleModelMethod"].Value);
			Forest = ConstructForest(xmlSegmantation, xmlns);
		}
		public void OverrideAggregationMethod(EnumEnsembleAggregationMethod aggMethod)
		{
			_aggregationMethod = aggMethod;
		}
		private void GetFields(XmlNode root, XmlNamespaceManager xmlns)
		{
			var dataDictionary = root.SelectSingleNode("pmml:DataDictionary", xmlns);
			// Field names must be unique, or ToDictionary throws.
			Fields = dataDictionary.SelectNodes("pmml:DataField", xmlns).Cast<XmlNode>().ToDictionary(x => x.Attributes["name"].Value, x => new FeatureFieldInfo()
			{
				Name = x.Attributes["name"].Value,
				DataType = x.Attributes["dataType"].Value
			});
			var miningSchema = root.SelectSingleNode("pmml:MiningModel/pmml:MiningSchema", xmlns);
			// Every MiningField must name a DataDictionary field, or the indexer throws; a missing
			// usageType attribute is stored as null.
			miningSchema.SelectNodes("pmml:MiningField", xmlns).Cast<XmlNode>().ToList().ForEach(x => Fields[x.Attributes["name"].Value].UsageType = x.Attributes["usageType"] == null ? null : x.Attributes["usageType"].Value);
		}
		public override double Compute(MLFeatureSet input, int partition)
		{
			var scores = new ConcurrentBag<double>();
			// Trees are cut into consecutive runs of Max(1, Count / partition). With 100 trees and
			// partition 8, runs are 12 long, giving groups 0 to 8 with the last holding 4. A
			// partition above the tree count gives one tree per group, and a partition of 0
			// divides by zero.
			Parallel.ForEach(Forest.Select((x, i) => new { Index = i, Value = x }).GroupBy(x => x.Index / Math.Max(1, Forest.Count / partition))
				.Select(x => x.Select(v => v.Value).ToList())
				.ToList(), new ParallelOptions()
				{
					MaxDegreeOfParallelism = partition
				}, (forest) =>
				{
					EvaluateForestModel(input, forest, scores);
				});
			switch(_aggregationMethod)
			{
				case EnumEnsembleAggregationMethod.Average:
					// Average throws when no tree's segment predicate held and the bag is empty.
					return scores.Average();
				case EnumEnsembleAggregationMethod.MajorityVote:
					// The most frequent score wins; among equal counts, the one met first in the
					// bag's enumeration is returned.
					return scores.GroupBy(i => i).OrderByDescending(grp => grp.Count()).Select(grp => grp.Key).First();
			}
			// Any other aggregation method yields 0.
			return 0;
		}
		/// <summary>
		/// Trees whose segment predicate is false add nothing, so the bag can hold fewer scores
		/// than there are trees.
		/// </summary>
		public void EvaluateForestModel(MLFeatureSet input, List<MLTree> forest, ConcurrentBag<double> scores)
		{
			foreach(var tree in forest)
			{
				if (tree.Pred.Eval(input))
				{
					scores.Add(EvaluateTreeModel(input, tree));
				}
			}
		}
		private double EvaluateTreeModel(MLFeatureSet input, MLTree tree)
		{
			return EvaluateTreeNode(input, tree.Root);
		}
		/// <summary>
		/// Descends into the first child whose predicate holds, checking children in document
		/// order. When no child holds, including at a leaf, the current node's score is returned.
		/// </summary>
		private double EvaluateTreeNode(MLFeatureSet input, MLNode node)
		{
			foreach (var child in node.Children)
			{
				// no need to evaluate the predicate if it is definitive
				if (child.Pred.TruthValue != null && child.Pred.TruthValue.Value)
				{
					return EvaluateTreeNode(input, child);
				}
				if (child.Pred.Eval(input))
				{
					return EvaluateTreeNode(input, child);
				}
			}
			return node.Score.Value;
		}
		private ConcurrentBag<MLTree> ConstructForest(XmlNode xmlSegmantation, XmlNamespaceManager xmlns)
		{
			ConcurrentBag<MLTree> ret = new ConcurrentBag<MLTree>();
			// At most 8 segments are built at once, and the bag does not keep document order, so
			// the grouping in Compute does not follow segment position.
			Parallel.ForEach(xmlSegmantation.SelectNodes("pmml:Segment", xmlns).Cast<XmlNode>(), new ParallelOptions()
			{
				MaxDegreeOfParallelism = 8
			}, segment =>
		   {
			   ret.Add(ConstructTree(segment, xmlns));
		   });
			return ret;
		}
		private MLTree ConstructTree(XmlNode xmlSegment, XmlNamespaceManager xmlns)
		{
			var xmlNode = xmlSegment.SelectSingleNode("pmml:TreeModel/pmml:Node", xmlns);
			return new MLTree()
			{
				Root = ConstructNode(xmlNode, xmlns),
				Pred = ConstructPredicate(xmlSegment, xmlns)
			};
		}
		private MLNode ConstructNode(XmlNode xmlNode, XmlNamespaceManager xmlns)
		{
			MLNode node = new MLNode();
			node.Pred = ConstructPredicate(xmlNode, xmlns);
			var score = xmlNode.Attributes["score"];
			if (score != null)
			{
				node.Score = Convert.ToDouble(score.Value, CultureInfo.InvariantCulture);
			}
			var xmlChildren = xmlNode.SelectNodes("pmml:Node", xmlns);
			foreach (XmlNode child in xmlChildren)
			{
				node.Children.Add(ConstructNode(child, xmlns));
			}
			if (node.Children.Count > 0)
			{
				// A parent's depth is one more than its deepest child's; leaves keep the default
				// value of Max_Depth.
				node.Max_Depth = 1 + node.Children.Select(x => x.Max_Depth).Max();
			}
			return node;
		}
		/// <summary>
		/// Only the given node's direct children are inspected, in the order False, True,
		/// SimplePredicate, SimpleSetPredicate. An operator or boolean operator not handled below
		/// yields null.
		/// </summary>
		private MLPredicate ConstructPredicate(XmlNode xmlNode, XmlNamespaceManager xmlns)
		{
			var xfalse = xmlNode.SelectSingleNode("pmml:False", xmlns);
			var xtrue = xmlNode.SelectSingleNode("pmml:True", xmlns);
			var xpredicate = xmlNode.SelectSingleNode("pmml:SimplePredicate", xmlns);
			var xsetpredicate = xmlNode.SelectSingleNode("pmml:SimpleSetPredicate", xmlns);
			if (xfalse != null)
			{
				return new MLPredicate()
				{
					TruthValue = false
				};
			}
			else if (xtrue != null)
			{
				return new MLPredicate()
				{
					TruthValue = true
				};
			}
			else if (xpredicate != null)
			{
				var var = xpredicate.Attributes["field"];
				var operatorMode = xpredicate.Attributes["operator"];
				var value = xpredicate.Attributes["value"];
				// Values are parsed with the invariant culture, so "0.5" reads the same under any
				// locale; all six comparisons are numerical.
				switch (operatorMode.Value)
				{
					case "equal":
						return new MLPredicate()
						{
							Var = MLVulnerability.NormaliseVarName(var.Value),
							Op = Comparison.Equal,
							Val = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture),
							FeatureType = EnumFeatureType.Numerical
						};
					case "notEqual":
						return new MLPredicate()
						{
							Var = MLVulnerability.NormaliseVarName(var.Value),
							Op = Comparison.NotEqual,
							Val = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture),
							FeatureType = EnumFeatureType.Numerical
						};
					case "lessThan":
						return new MLPredicate()
						{
							Var = MLVulnerability.NormaliseVarName(var.Value),
							Op = Comparison.LessThan,
							Val = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture),
							FeatureType = EnumFeatureType.Numerical
						};
					case "lessOrEqual":
						return new MLPredicate()
						{
							Var = MLVulnerability.NormaliseVarName(var.Value),
							Op = Comparison.LessOrEqual,
							Val = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture),
							FeatureType = EnumFeatureType.Numerical
						};
					case "greaterThan":
						return new MLPredicate()
						{
							Var = MLVulnerability.NormaliseVarName(var.Value),
							Op = Comparison.GreaterThan,
							Val = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture),
							FeatureType = EnumFeatureType.Numerical
						};
					case "greaterOrEqual":
						return new MLPredicate()
						{
							Var = MLVulnerability.NormaliseVarName(var.Value),
							Op = Comparison.GreaterOrEqual,
							Val = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture),
							FeatureType = EnumFeatureType.Numerical
						};
				}
			}
			if (xsetpredicate != null)
			{
				var var = xsetpredicate.Attributes["field"];
				var booleanOp = xsetpredicate.Attributes["booleanOperator"];
				// Quotes are stripped and the text is split on single spaces with empty entries
				// dropped, so "1" "2" gives the two categories 1 and 2.
				IEnumerable<string> cats = xsetpredicate.SelectSingleNode("pmml:Array", xmlns).InnerText
					.Replace("\"", "")
					.Split(' ').Where(x => !string.IsNullOrEmpty(x));
				switch (booleanOp.Value)
				{
					case "isIn":
						return new MLPredicate()
						{
							Var = MLVulnerability.NormaliseVarName(var.Value),
							Op = Comparison.IsIn,
							Cats = _categorySetToByte(cats),
							FeatureType = EnumFeatureType.Categorical
						};
				}
			}
			return null;
		}
	}
}
