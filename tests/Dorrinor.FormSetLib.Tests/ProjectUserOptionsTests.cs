using Dorrinor.FormSetLib.Components.Question;
using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dorrinor.FormSetLib.Tests;

public class ProjectUserOptionsTests : LibraryTestContext
{
    [Fact]
    public void Role_is_read_from_the_display_component()
    {
        Assert.Equal("主治医师", ProjectUserOptions.GetRole(new form_question { display_component = "project-user:主治医师" }));
        Assert.Equal("", ProjectUserOptions.GetRole(new form_question { display_component = "project-user" }));
        Assert.Null(ProjectUserOptions.GetRole(new form_question { display_component = "dropdownlist" }));
    }

    [Fact]
    public async Task Users_of_the_project_holding_the_role_are_loaded_by_name()
    {
        Guid project = Guid.NewGuid(), other = Guid.NewGuid();
        var zhang = new sys_user { id = Guid.NewGuid(), account = "zhang", display_name = "张医生" };
        var li = new sys_user { id = Guid.NewGuid(), account = "li" };
        var wang = new sys_user { id = Guid.NewGuid(), account = "wang", display_name = "王医生" };
        await using var db = await Services.GetRequiredService<IDbContextFactory<CubeDbContext>>().CreateDbContextAsync();
        db.sys_user.AddRange(zhang, li, wang);
        db.sys_project_user.AddRange(
            new sys_project_user { project_id = project, user_id = zhang.id, role_name = "主治医师" },
            new sys_project_user { project_id = project, user_id = li.id, role_name = "护士" },
            new sys_project_user { project_id = other, user_id = wang.id, role_name = "主治医师" });
        await db.SaveChangesAsync();

        var doctors = await ProjectUserOptions.LoadAsync(db, project, "主治医师");
        var everyone = await ProjectUserOptions.LoadAsync(db, project, "");

        Assert.Equal([new ProjectUserOption(zhang.id, "张医生")], doctors);
        // 无显示名时用账号
        Assert.Equal(["li", "张医生"], everyone.Select(u => u.Name).OrderBy(n => n));
    }
}
