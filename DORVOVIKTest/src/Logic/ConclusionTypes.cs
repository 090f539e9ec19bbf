/*
 * Declares the conclusion values a test can take, with None first.
 */
using MelviRix.Data.Core;
using System.Xml.Serialization;

namespace MelviRix.Test.Logic
{
    public enum ConclusionTypes
    {
        None,
        P,
        F,
        NA,
    }
}
