// 替身(stand-in)的示例数据:把 sample-formset.json(一个表单集、一个患者事件、耗材配置、用户)写入空库。
// Loads the stand-ins' sample data file into an empty database (the example host and the tests use it).
using System.Text.Json;
using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;

namespace Dorrinor.Stubs;

public static class SampleDataLoader
{
    /// <summary>
    /// 读取 <paramref name="jsonPath"/> 并写入 <paramref name="db"/>(须已 EnsureCreated)。库中已有表单集时什么都不做,返回 false。
    /// 文件的每个顶层键是一张表,行的字段名与实体属性同名;"_readme" 只作说明。
    /// </summary>
    public static async Task<bool> LoadAsync(CubeDbContext db, string jsonPath)
    {
        if (await db.form_form_set.AnyAsync())
            return false;

        await using var stream = File.OpenRead(jsonPath);
        var data = await JsonSerializer.DeserializeAsync<SampleData>(stream, new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        }) ?? throw new InvalidDataException($"示例数据为空: {jsonPath}");

        db.sys_user.AddRange(data.sys_user);
        db.sys_project_user.AddRange(data.sys_project_user);
        db.form_form_set.AddRange(data.form_form_set);
        db.form_form.AddRange(data.form_form);
        db.form_card.AddRange(data.form_card);
        db.form_question.AddRange(data.form_question);
        db.form_linker_rule.AddRange(data.form_linker_rule);
        db.patient_event.AddRange(data.patient_event);
        db.consumable_config.AddRange(data.consumable_config);
        db.consumable_property_option.AddRange(data.consumable_property_option);
        await db.SaveChangesAsync();
        return true;
    }

    private sealed class SampleData
    {
        public List<sys_user> sys_user { get; set; } = new();
        public List<sys_project_user> sys_project_user { get; set; } = new();
        public List<form_form_set> form_form_set { get; set; } = new();
        public List<form_form> form_form { get; set; } = new();
        public List<form_card> form_card { get; set; } = new();
        public List<form_question> form_question { get; set; } = new();
        public List<form_linker_rule> form_linker_rule { get; set; } = new();
        public List<patient_event> patient_event { get; set; } = new();
        public List<consumable_config> consumable_config { get; set; } = new();
        public List<consumable_property_option> consumable_property_option { get; set; } = new();
    }
}
