using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;

namespace Dorrinor.FormSetLib.Components.Question;

/// <summary>
/// 项目用户下拉中的一个候选用户
/// </summary>
public sealed record ProjectUserOption(Guid Id, string Name);

/// <summary>
/// 「项目用户」选择题的配置与候选用户加载
/// <para>约定：选择题的 display_component 写作 "project-user" 或 "project-user:角色名"，
/// 此类题目交由 DorrinorFormQuestionProjectUser 渲染，答案为所选用户 Id 的字符串列表。</para>
/// </summary>
public static class ProjectUserOptions
{
    /// <summary>display_component 的前缀</summary>
    public const string DisplayComponentPrefix = "project-user";

    /// <summary>
    /// 取题目配置的用户角色；不是项目用户题时返回 null，未限定角色时返回空字符串
    /// </summary>
    public static string? GetRole(form_question? question)
    {
        // Matching ignores case and surrounding spaces: " Project-User:Admin " gives "Admin",
        // "project-user" and "project-user:" give "", and "project-user-list" gives null.
        var component = question?.display_component?.Trim();
        if (string.IsNullOrEmpty(component)
            || !component.StartsWith(DisplayComponentPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var rest = component[DisplayComponentPrefix.Length..];
        if (rest.Length == 0) return string.Empty;
        if (rest[0] != ':') return null; // 其他以 project-user 开头的组件名不算

        return rest[1..].Trim();
    }

    /// <summary>
    /// 加载项目中担任该角色的用户(角色为空时为项目全部成员),按显示名排序
    /// </summary>
    public static async Task<List<ProjectUserOption>> LoadAsync(CubeDbContext db, Guid projectId, string role)
    {
        // This query is not run on its own; Contains turns it into a subquery, so users load in
        // one round trip, and a user with several matching membership rows still appears once.
        var userIds = db.sys_project_user
            .Where(member => member.project_id == projectId && (role == "" || member.role_name == role))
            .Select(member => member.user_id);
        var users = await db.sys_user
            .AsNoTracking()
            .Where(user => userIds.Contains(user.id))
            .Select(user => new { user.id, user.display_name, user.account })
            .ToListAsync();

        // Blank display names fall back to the account, so sorting happens in memory after that
        // fallback.
        return users
            .Select(user => new ProjectUserOption(user.id, string.IsNullOrWhiteSpace(user.display_name) ? user.account : user.display_name))
            .OrderBy(user => user.Name, StringComparer.CurrentCulture)
            .ToList();
    }
}
