/*
 * Works out what the logged-in user may do. CurrentPerson links the authenticated user to an entry
 * in the people list. Current returns a full set for the exact role string "管理员" on either the
 * user or the matched person, an empty set when no person matches, and otherwise that person's
 * detail set. IsAdmin and the Has overloads both build on this.
 */
using System;
using System.Linq;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Services
{
    /// <summary>
    /// 权限服务：集中管理所有权限校验逻辑。
    /// 角色为「管理员」的用户拥有全部权限；其他用户按账号或姓名匹配人员名单，取其权限明细。
    /// </summary>
    public static class PermissionService
    {
        /// <summary>当前用户对应的 PersonItem（从 AppDataService.People 匹配）。</summary>
        public static PersonItem CurrentPerson
        {
            get
            {
                var user = AuthService.Instance.CurrentUser;
                // Returns null despite the non-nullable type when no user is logged in or no data
                // service exists.
                if (user == null) return null!;
                var dataSvc = AppDataService.Instance;
                if (dataSvc == null) return null!;
                // A person matching on account is taken first; only without one does a name match
                // apply, and then two people sharing a name resolve to whichever comes first.
                var byAccount = dataSvc.People.FirstOrDefault(p =>
                    p.Account != null && p.Account == user.Account);
                if (byAccount != null) return byAccount;
                return dataSvc.People.FirstOrDefault(p =>
                    p.Name != null && p.Name == user.Name)!;
            }
        }

        /// <summary>当前有效权限集合。管理员固定返回 All；</summary>
        public static PermissionSet Current
        {
            get
            {
                var user = AuthService.Instance.CurrentUser;
                // An admin role on the login itself wins before any people lookup.
                if (user != null && user.Role == "管理员")
                    return PermissionSet.All();
                var person = CurrentPerson;
                // With no matching person, predicates see a default PermissionSet.
                if (person == null) return new PermissionSet();
                if (person.Role == "管理员") return PermissionSet.All();
                return person.PermissionsDetail;
            }
        }

        /// <summary>当前用户是否为管理员（完整权限）。</summary>
        public static bool IsAdmin
        {
            get
            {
                var user = AuthService.Instance.CurrentUser;
                if (user != null && user.Role == "管理员")
                    return true;
                // A non-admin login is still admin when the effective set reports IsFull, for
                // example through a matched person whose role is admin.
                return Current.IsFull;
            }
        }

        /// <summary>判断当前用户是否拥有某项权限。</summary>
        public static bool Has(Func<PermissionSet, bool> predicate)
        {
            return predicate(Current);
        }

        /// <summary>判断指定人员是否拥有某项权限</summary>
        public static bool Has(PersonItem? person, Func<PermissionSet, bool> predicate)
        {
            // Only the given person's role and detail set are checked here; the logged-in user
            // plays no part.
            if (person == null) return false;
            if (person.Role == "管理员") return true;
            return predicate(person.PermissionsDetail);
        }
    }
}
