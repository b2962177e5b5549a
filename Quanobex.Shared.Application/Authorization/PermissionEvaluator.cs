using Quanobex.Shared.Application.Menus.Enums;

namespace Quanobex.Shared.Application.Authorization;

/// <summary>
/// موتور ارزیابی دسترسی‌های کاربر بر اساس کدهای اجازه
/// </summary>
public class PermissionEvaluator : IPermissionEvaluator
{
    /// <summary>
    /// بررسی دسترسی تکی از لیست
    /// </summary>
    public bool HasPermission(IEnumerable<string> userPermissions, string requiredPermission)
    {
        // A null or empty requirement is always granted.
        if (string.IsNullOrEmpty(requiredPermission))
        {
            return true; // اگر دسترسی خاصی لازم نباشد، آزاد است
        }

        if (userPermissions == null)
        {
            return false;
        }

        foreach (var p in userPermissions)
        {
            // 1. تطابق دقیق با متن
            if (p.Equals(requiredPermission, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // 2. پشتیبانی از دسترسی عام با ستاره (مثلاً "accounting:reports:*")
            if (p.EndsWith("*"))
            {
                // TrimEnd strips every trailing star, so "a**" behaves like "a*".
                var prefix = p.TrimEnd('*');
                if (requiredPermission.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// بررسی لیست درخواست‌های دسترسی بر اساس منطق تکی یا ترکیبی (OR/AND)
    /// </summary>
    public bool HasAccess(IEnumerable<string> userPermissions, IEnumerable<string>? requiredPermissions, PermissionMatchMode mode)
    {
        var reqList = requiredPermissions?.ToList();
        // An empty requirement list grants access in either mode.
        if (reqList == null || !reqList.Any())
        {
            return true; // درخواست دسترسی خالی است
        }

        // Any needs one match; every other value, including All, needs all of them.
        if (mode == PermissionMatchMode.Any)
        {
            return reqList.Any(req => HasPermission(userPermissions, req));
        }
        
        return reqList.All(req => HasPermission(userPermissions, req));
    }
}
