using System;
using System.Collections.ObjectModel;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    public partial class TestService
    {
        /// <summary>Every user, the "all users" entry of the access lists included.</summary>
        public ErrorCode GetUserList(Guid sessionID, out ObservableCollection<User> users)
        {
            // An out parameter cannot be assigned inside a lambda, so the list is collected in
            // this local and copied to users after Run returns. It stays null when Run does not
            // reach the lambda.
            ObservableCollection<User> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                PermissionManager.GetUserList(context, out result);
                return ErrorCode.Success;
            });
            users = result;
            return code;
        }

        /// <summary>Refused when the name is taken or the user limit of PermissionManager is reached.</summary>
        public ErrorCode AddUser(Guid sessionID, User user, out long addedID)
        {
            // Starts at -1, so addedID is -1 whenever no user was added: the session was rejected,
            // the limit was reached or AddUser failed.
            long id = -1;
            ErrorCode code = Run(sessionID, context =>
                Added(PermissionManager.CheckUserNum(context) && PermissionManager.AddUser(context, user, out id)));
            addedID = id;
            return code;
        }

        public ErrorCode UpdateUser(Guid sessionID, User user)
        {
            return Run(sessionID, context => Found(PermissionManager.UpdateUser(context, user)));
        }

        /// <summary>Stores the password of user for the stored user with that ID; nothing else changes.</summary>
        public ErrorCode ChangePassword(Guid sessionID, User user)
        {
            return Run(sessionID, context =>
            {
                User stored;
                // Only the password is taken from the incoming user. Every other field is the
                // stored one, so a client cannot change name or role through this call.
                if (!PermissionManager.GetUser(context, user.ID, out stored))
                {
                    // An unknown ID ends here and UpdateUser is not called.
                    return ErrorCode.UserNotExist;
                }
                stored.Password = user.Password;
                return Saved(PermissionManager.UpdateUser(context, stored));
            });
        }

        public ErrorCode DeleteUser(Guid sessionID, long id)
        {
            return Run(sessionID, context => Found(PermissionManager.DeleteUser(context, id)));
        }

        public ErrorCode GetRoleList(Guid sessionID, long lcid, out ObservableCollection<Role> roles)
        {
            // Null unless the lambda ran; the same copy-out pattern as GetUserList applies because
            // of the out parameter.
            ObservableCollection<Role> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                PermissionManager.GetRoleList(context, out result, lcid);
                return ErrorCode.Success;
            });
            roles = result;
            return code;
        }

        /// <summary>Refused when the role limit of PermissionManager is reached.</summary>
        public ErrorCode AddRole(Guid sessionID, Role role, out long addedID)
        {
            long id = -1;
            ErrorCode code = Run(sessionID, context =>
                Added(PermissionManager.CheckRoleNum(context) && PermissionManager.AddRole(context, role, out id)));
            addedID = id;
            return code;
        }

        public ErrorCode UpdateRole(Guid sessionID, Role role)
        {
            return Run(sessionID, context => Found(PermissionManager.UpdateRole(context, role)));
        }

        public ErrorCode DeleteRole(Guid sessionID, long id)
        {
            return Run(sessionID, context => Found(PermissionManager.DeleteRole(context, id)));
        }

        public ErrorCode GetPermissionList(Guid sessionID, out ObservableCollection<Permit> permits)
        {
            ObservableCollection<Permit> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                PermissionManager.GetPermissionList(context, out result);
                return ErrorCode.Success;
            });
            permits = result;
            return code;
        }
    }
}
