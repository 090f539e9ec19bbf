using MelviRix.Data.Core;
using MelviRix.EB.Core;
using MelviRix.EB.Core.Filters;
using MelviRix.EB.Core.Domain;
using System.Xml.Serialization;
using MelviRix.Format;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// None means no conclusion has been set.
    /// </summary>
    public enum ConclusionTypes
    {
        None,
        P,
        F,
        NA,
    }
}
