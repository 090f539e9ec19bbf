/*
 * Represents a login user as a tree node and answers permission checks from the user's roles.
 * Admins pass every check; other users need, in some role, a matching permit with a positive id.
 * One fixed built-in user name is handled apart: CheckWebSuperUser builds an in-memory admin user
 * for it when the supplied password hash matches the configured password, and IsNormalUser tells
 * that name from all others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace MelviRix.Test.Base
{
    public class User : Node
    {
        public String FullName { get; set; }
        public Byte[] Password { get; set; }
        public String Email { get; set; }

        public static Int64 AllUserID
        {
            get
            {
                return 4901618552072350241;
            }
        }

        public Boolean IsAdmin { get; set; }
        public String ExtData { get; set; }
        public List<Role> Roles { get; set; }

        public User()
        {
            FullName = "full name";
            Password = new Byte[0];
            Email = "email@email.com";
            ExtData = "";
            IsAdmin = false;
            Roles = new List<Role>();
        }

        public Boolean IsPermitted(String permission)
        {
            Boolean permitted = false;
            // Admins are permitted outright. Otherwise, for each role, the first permit whose
            // innerName equals the string decides, and it counts only if its id is above 0. Null
            // Roles gives false, and each role's Permissions must be non-null.
            if (!IsAdmin)
            {
                if (Roles != null)
                {
                    foreach (Role curRole in Roles)
                    {
                        Permit findPermit = curRole.Permissions.Where(p => p.innerName == permission).FirstOrDefault();
                        if ((findPermit != null) && (findPermit.id > 0))
                        {
                            permitted = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                permitted = true;
            }
            return permitted;
        }

        public Boolean IsPermitted(PermissionType permission)
        {
            // Matches by enum name; for example, PermissionType.AckAlarm checks the permit named
            // "AckAlarm".
            return IsPermitted(permission.ToString());
        }

        private const String WebSuperUserName = "1CC25634-956E-4FA2-9074-8FAD29A5";

        public static Boolean CheckWebSuperUser(String userName, Byte[] password, out User u)
        {
            u = null;
            // The password is the WebSuperUserPassword setting of the program's config (the test
            // server's); without it the built-in user does not exist.
            String webSuperUserPassword = System.Configuration.ConfigurationManager.AppSettings["WebSuperUserPassword"];
            Boolean webSuper = userName == WebSuperUserName && !String.IsNullOrEmpty(webSuperUserPassword);
            if (webSuper)
            {
                // The caller passes the password already hashed. It must equal the MD5 of the
                // setting's text, encoded with Encoding.Default.
                Byte[] pwdCmp = System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.Default.GetBytes(webSuperUserPassword));
                webSuper = password.SequenceEqual(pwdCmp);
                if (webSuper)
                {
                    // The returned user exists only in memory: its IDs are -1, it is an admin and
                    // it has no roles.
                    u = new User()
                    {
                        ID = -1,
                        ParentID = -1,
                        OwnerID = -1,
                        RefID = -1,
                        Type = (Int64)NodeType.User,
                        ParentType = (Int64)NodeType.UserFolder,
                        OrderNo = 0,
                        Name = WebSuperUserName,
                        DisplayName = WebSuperUserName,
                        FullName = WebSuperUserName,
                        Email = "",
                        IsAdmin = true,
                        AccessableUserIDs = new List<Int64>(),
                        CreateTime = DateTime.Now,
                        UpdateTime = DateTime.Now,
                        Roles = new List<Role>(),
                        ExtData = "",
                        Password = new Byte[0]
                    };
                }
            }
            return webSuper;
        }

        public static Boolean IsNormalUser(String userName)
        {
            // True for any name other than the built-in one, null included.
            return userName != WebSuperUserName;
        }
    }
}
