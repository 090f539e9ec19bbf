using System;
using System.Collections.ObjectModel;
using MelviRix.Message;
using MelviRix.Test.Condition;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    public partial class TestService
    {
        public ErrorCode GetConditionList(Guid sessionID, out ObservableCollection<ConditionSetting> conditions)
        {
            // Out parameters cannot be used inside a lambda, so locals carry results out.
            // conditions stays null when the lambda does not run.
            ObservableCollection<ConditionSetting> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                // The return value of GetItems is not checked; the call reports Success whenever
                // the lambda runs.
                DBCondition.GetItems(context, out result);
                return ErrorCode.Success;
            });
            conditions = result;
            return code;
        }

        public ErrorCode AddCondition(Guid sessionID, ConditionSetting condition, out long addedID)
        {
            // -1 is handed out when the add is not reached.
            long id = -1;
            ErrorCode code = Run(sessionID, context => Added(DBCondition.Add(context, condition, out id)));
            addedID = id;
            return code;
        }

        public ErrorCode UpdateCondition(Guid sessionID, ConditionSetting condition)
        {
            return Run(sessionID, context => Saved(DBCondition.Update(context, condition)));
        }

        public ErrorCode DeleteCondition(Guid sessionID, long id)
        {
            return Run(sessionID, context => Found(DBCondition.Delete(context, id)));
        }
    }
}
