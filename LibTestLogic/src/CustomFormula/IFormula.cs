using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic.CustomFormula
{
    /// <summary>
    /// Pass/fail check of a metric value against parameters (paramList). The catalogue names a
    /// check by its class name (FormulaType) with its parameter values (paramList).
    /// </summary>
    public interface IFormula
    {
        List<double> paramList { get; set; }
        /// <summary>Readable form of the check with its current parameters.</summary>
        string FormulaExpression { get; }
        bool CheckParamValid();
        bool CheckResult(double value);
        IFormula Copy();
    }

    /// <summary>value ≥ paramList[0].</summary>
    public class FormulaGeq : IFormula
    {
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<double> paramList { get; set; } = new List<double>() { 0.0 };

        public string FormulaExpression
        {
            get { return CheckParamValid() ? string.Format("≥{0}", paramList[0]) : ""; }
        }

        public bool CheckParamValid()
        {
            return paramList != null && paramList.Count >= 1 && !double.IsNaN(paramList[0]);
        }

        public bool CheckResult(double value)
        {
            return value >= paramList[0];
        }

        public IFormula Copy()
        {
            return new FormulaGeq() { paramList = new List<double>(paramList) };
        }
    }

    public static class FormulaFactory
    {
        /// <summary>
        /// The check a catalogue metric names: "FormulaType" is the short class name of an IFormula
        /// of this assembly, "paramList" its parameters. Null when the metric names none or an
        /// unknown one.
        /// </summary>
        public static IFormula CreateFormula(JToken metric)
        {
            string typeName = metric == null ? null : (string)metric["FormulaType"];
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            Type type = typeof(IFormula).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == typeName && typeof(IFormula).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
            {
                return null;
            }
            IFormula formula = (IFormula)Activator.CreateInstance(type);
            JToken param = metric["paramList"];
            if (param != null && param.Type == JTokenType.Array)
            {
                formula.paramList = param.ToObject<List<double>>();
            }
            return formula;
        }
    }
}
