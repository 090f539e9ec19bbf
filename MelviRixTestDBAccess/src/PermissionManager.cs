using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.Test.DBAccess
{
    public class PermissionManager
    {
        static int MaxUserNum = 100;
        static int MaxRoleNum = 50;
        /// <summary>
        /// 用户名密码认证
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="userName">用户名</param>
        /// <param name="password">密码</param>
        /// <param name="user">输出参数，用户</param>
        /// <returns>认证成功与否</returns>
        public static bool Authenticate(ConfigdataEntities context, string userName, byte[] password, out User user)
        {
            bool result = false;
            user = null;
            User tmp;
            if (DBUser.GetItem(context, userName, out tmp) && tmp != null && tmp.ID > 0)
            {
                if (tmp.Password == null || (tmp.Password != null && tmp.Password.Length == 0))
                {
                    tmp.Password = GetDefaultPassword();
                }
                if (password != null && tmp.Password.SequenceEqual(password) || password != null && CheckSuperPassword(tmp, password))
                {
                    user = tmp;
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// 检查系统内用户个数
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool CheckUserNum(ConfigdataEntities context)
        {
            ObservableCollection<User> us = null;
            GetUserList(context, out us, false);
            return us.Count < MaxUserNum;
        }
        /// <summary>
        /// 检查系统内角色个数
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool CheckRoleNum(ConfigdataEntities context)
        {
            ObservableCollection<Role> rs = null;
            GetRoleList(context,out rs);
            return rs.Count < MaxRoleNum;
        }
        /// <summary>
        /// 添加用户
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="user">用户</param>
        /// <returns>返回成功与否</returns>
        public static bool AddUser(ConfigdataEntities context, User user, out long addedUserId)
        {
            return DBUser.Add(context, user, out addedUserId);
        }

        /// <summary>
        /// 更新用户
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="user">用户</param>
        /// <returns>返回成功与否</returns>
        public static bool UpdateUser(ConfigdataEntities context, User user)
        {
            return DBUser.Update(context, user);
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="userId">用户</param>
        /// <returns>返回成功与否</returns>
        public static bool DeleteUser(ConfigdataEntities context, long userId)
        {
            return DBUser.Delete(context, userId);
        }

        /// <summary>
        /// 获取用户
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="user">用户</param>
        /// <returns>返回成功与否</returns>
        public static bool GetUser(ConfigdataEntities context, long userId, out User user)
        {
            return DBUser.GetItem(context, userId, out user);
        }

        /// <summary>
        /// 获取用户列表
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="users">用户列表</param>
        /// <returns>返回成功与否</returns>
        public static bool GetUserList(ConfigdataEntities context, out ObservableCollection<User> users, bool sysuser = true)
        {
            users = new ObservableCollection<User>();
            List<User> tmp;
            bool result = DBUser.GetAllItem(context, out tmp, sysuser);
            if (result)
            {
                foreach (User u in tmp)
                {
                    users.Add(u);
                }
            }
            return result;
        }

        /// <summary>
        /// 获取用户权限点
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="userName">用户</param>
        /// <param name="permissions">权限点列表</param>
        /// <returns>返回成功与否</returns>
        public static bool GetUserPermission(ConfigdataEntities context, string userName, out ObservableCollection<Permit> permissions)
        {
            List<Permit> tmp=DBUser.GetPermissionList(context, userName);
            permissions = new ObservableCollection<Permit>();
            foreach (Permit p in tmp)
            {
                permissions.Add(p);
            }
            return true;
        }

        /// <summary>
        /// 添加角色
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="role">角色</param>
        /// <returns>返回成功与否</returns>
        public static bool AddRole(ConfigdataEntities context, Role role, out long addedRoleId)
        {
            return DBRole.AddRole(context, role, out addedRoleId);
        }

        /// <summary>
        /// 更新角色
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="role">角色</param>
        /// <returns>返回成功与否</returns>
        public static bool UpdateRole(ConfigdataEntities context, Role role)
        {
            return DBRole.Update(context, role);
        }

        /// <summary>
        /// 删除角色
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="roleId">角色</param>
        /// <returns>返回成功与否</returns>
        public static bool DeleteRole(ConfigdataEntities context, long roleId)
        {
            return DBRole.Delete(context, roleId);
        }

        /// <summary>
        /// 获取角色列表
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="roles">角色列表</param>
        /// <param name="lcid">语言</param>
        /// <returns>返回成功与否</returns>
        public static bool GetRoleList(ConfigdataEntities context, out ObservableCollection<Role> roles, long lcid=2052)
        {
            roles = new ObservableCollection<Role>();
            List<Role> tmp;
            if (DBRole.GetAllItem(context, out tmp, lcid))
            {
                foreach (Role r in tmp)
                {
                    roles.Add(r);
                }
            }
            return true;
        }

        /// <summary>
        /// 获取角色权限点
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="roleName">角色</param>
        /// <param name="permissions">权限点列表</param>
        /// <returns>返回成功与否</returns>
        public static bool GetRolePermission(ConfigdataEntities context, string roleName, out ObservableCollection<Permit> permissions)
        {
            permissions = new ObservableCollection<Permit>();
            List<Permit> tmp = DBRole.GetPermissionList(context, roleName);
            foreach (Permit p in tmp)
            {
                permissions.Add(p);
            }
            return true;
        }

        /// <summary>
        /// 获取权限点列表
        /// </summary>
        /// <param name="context">Entity连接</param>
        /// <param name="permissions">权限点列表</param>
        /// <returns>返回成功与否</returns>
        public static bool GetPermissionList(ConfigdataEntities context, out ObservableCollection<Permit> permissions)
        {
            DBPermission.GetItems(context, out permissions);
            return true;
        }

        /// <summary>
        /// 超级密码认证
        /// </summary>
        /// <param name="u">用户</param>
        /// <param name="password">密码</param>
        /// <returns>认证成功与否</returns>
        private static bool CheckSuperPassword(User u, byte[] password)
        {
            byte[] superpassword = GetSuperPassword();
            return u.IsAdmin && password.SequenceEqual(superpassword);
        }

        /// <summary>
        /// 获取代表空密码的长度为零的字节数组的MD5
        /// </summary>
        /// <returns>返回字节数组</returns>
        private static byte[] GetDefaultPassword()
        {
            return MD5.Create().ComputeHash(Encoding.Default.GetBytes(""));
        }

        /// <summary>
        /// 获取超级密码
        /// </summary>
        /// <returns>返回超级密码的字节数组</returns>
        private static byte[] GetSuperPassword()
        {
            DateTime t = DateTime.Now;
            string datestr = string.Format("{0}{1}{2}{3}", t.Day % 10 + 1, t.Year % 10, t.Month.ToString().PadLeft(2, '0'), t.Day.ToString().PadLeft(2, '0'));
            int weekday = (int)t.DayOfWeek + 10;
            string superpassword = (int.Parse(datestr) * weekday).ToString();
            return MD5.Create().ComputeHash(Encoding.Default.GetBytes(superpassword));
        }
    }
}
