using Quanobex.Shared.Application.Menus.Enums;

namespace Quanobex.Shared.Application.Authorization;

/// <summary>
/// موتور ارزیابی دسترسی‌های کاربر بر اساس کدهای اجازه
/// </summary>
public interface IPermissionEvaluator
{
    /// <summary>
    /// بررسی دسترسی تکی از لیست
    /// </summary>
    bool HasPermission(IEnumerable<string> userPermissions, string requiredPermission);

    /// <summary>
    /// بررسی لیست درخواست‌های دسترسی بر اساس منطق تکی یا ترکیبی (OR/AND)
    /// </summary>
    bool HasAccess(IEnumerable<string> userPermissions, IEnumerable<string>? requiredPermissions, PermissionMatchMode mode);
}
