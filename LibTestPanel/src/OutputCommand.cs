/*
 * Bundles a value for a named channel with two further channel names, each paired with an
 * OutputChecker. Being a struct, it is copied on every assignment.
 */
namespace MelviRix.Test.Panel
{
    struct OutputCommand
    {
        public string chName;
        public double value;
        public string finishChName;
        public string resultChName;
        public global::MelviRix.Test.Script.OutputChecker finishChecker;
        public global::MelviRix.Test.Script.OutputChecker resultChecker;
    }
}
