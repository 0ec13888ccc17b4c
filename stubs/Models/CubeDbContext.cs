// 替身(stand-in):代替厂商的 Dorrinor.Models.CubeDbContext,只含本库用到的表,外加替身自有的表(答案、子记录、耗材)。
// Stand-in for the maker's CubeDbContext: the tables the library uses plus the stand-ins' own tables.
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dorrinor.Models;

public class CubeDbContext : DbContext
{
    public CubeDbContext(DbContextOptions<CubeDbContext> options) : base(options)
    {
    }

    // The maker's tables the library reaches.
    public DbSet<form_form_set> form_form_set => Set<form_form_set>();
    public DbSet<form_form> form_form => Set<form_form>();
    public DbSet<form_card> form_card => Set<form_card>();
    public DbSet<form_question> form_question => Set<form_question>();
    public DbSet<form_linker_rule> form_linker_rule => Set<form_linker_rule>();
    public DbSet<patient_event> patient_event => Set<patient_event>();
    public DbSet<patient_event_form_audit_state> patient_event_form_audit_state => Set<patient_event_form_audit_state>();
    public DbSet<form_ai_summary_cache> form_ai_summary_cache => Set<form_ai_summary_cache>();
    public DbSet<sys_user> sys_user => Set<sys_user>();
    public DbSet<sys_project_user> sys_project_user => Set<sys_project_user>();

    // The stand-ins' own tables.
    public DbSet<form_answer> form_answer => Set<form_answer>();
    public DbSet<form_sub_card> form_sub_card => Set<form_sub_card>();
    public DbSet<consumable_usage> consumable_usage => Set<consumable_usage>();
    public DbSet<consumable_config> consumable_config => Set<consumable_config>();
    public DbSet<consumable_property_option> consumable_property_option => Set<consumable_property_option>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<form_form_set>(e =>
        {
            e.ToTable("form_form_set");
            e.HasKey(x => x.id);
            e.HasMany(x => x.form_form).WithOne(x => x.form_set).HasForeignKey(x => x.form_set_id);
            e.HasMany(x => x.form_card).WithOne().HasForeignKey(x => x.form_set_id).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.form_question).WithOne(x => x.form_set).HasForeignKey(x => x.form_set_id).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<form_form>(e =>
        {
            e.ToTable("form_form");
            e.HasKey(x => x.id);
            e.HasMany(x => x.form_card).WithOne(x => x.form).HasForeignKey(x => x.form_id);
            e.HasMany(x => x.form_question).WithOne(x => x.form).HasForeignKey(x => x.form_id).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<form_card>(e =>
        {
            e.ToTable("form_card");
            e.HasKey(x => x.id);
            e.HasMany(x => x.Inverseparent).WithOne(x => x.parent).HasForeignKey(x => x.parent_id).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.form_question).WithOne(x => x.card).HasForeignKey(x => x.card_id);
        });

        modelBuilder.Entity<form_question>(e =>
        {
            e.ToTable("form_question");
            e.HasKey(x => x.id);
            e.Property(x => x.select_default_option).HasJsonConversion();
            e.Property(x => x.select_sorted_option_subset).HasJsonConversion();
            e.Property(x => x.select_no_others_allowed).HasJsonConversion();
        });

        modelBuilder.Entity<form_linker_rule>(e =>
        {
            e.ToTable("form_linker_rule");
            e.HasKey(x => x.id);
            e.HasIndex(x => x.form_set_id);
            e.Property(x => x.publish_obj_id).HasJsonConversion();
            e.Property(x => x.subscribe_obj_id).HasJsonConversion();
        });

        modelBuilder.Entity<patient_event>(e =>
        {
            e.ToTable("patient_event");
            e.HasKey(x => x.id);
        });

        modelBuilder.Entity<patient_event_form_audit_state>(e =>
        {
            e.ToTable("patient_event_form_audit_state");
            e.HasKey(x => new { x.patient_event_id, x.form_id });
        });

        modelBuilder.Entity<form_ai_summary_cache>(e =>
        {
            e.ToTable("form_ai_summary_cache");
            e.HasKey(x => x.id);
            e.HasIndex(x => x.patient_event_id);
        });

        modelBuilder.Entity<sys_user>(e =>
        {
            e.ToTable("sys_user");
            e.HasKey(x => x.id);
        });

        modelBuilder.Entity<sys_project_user>(e => e.HasKey(x => new { x.project_id, x.user_id, x.role_name }));

        modelBuilder.Entity<form_answer>(e =>
        {
            e.ToTable("form_answer");
            e.HasKey(x => x.id);
            e.HasIndex(x => new { x.patient_event_id, x.question_id, x.sub_card_id });
        });

        modelBuilder.Entity<form_sub_card>(e =>
        {
            e.ToTable("form_sub_card");
            e.HasKey(x => x.id);
            e.HasIndex(x => new { x.patient_event_id, x.card_id, x.parent_sub_card_id });
        });

        modelBuilder.Entity<consumable_usage>(e =>
        {
            e.ToTable("consumable_usage");
            e.HasKey(x => x.id);
            e.HasIndex(x => new { x.patient_event_id, x.question_id, x.sub_card_id });
        });

        modelBuilder.Entity<consumable_config>(e =>
        {
            e.ToTable("consumable_config");
            e.HasKey(x => x.id);
        });

        modelBuilder.Entity<consumable_property_option>(e =>
        {
            e.ToTable("consumable_property_option");
            e.HasKey(x => x.id);
            e.HasIndex(x => new { x.config_id, x.attr_code, x.parent_id });
        });
    }
}

/// <summary>Stores a List&lt;T&gt;? column as a JSON array string.</summary>
internal static class JsonListColumn
{
    public static PropertyBuilder<List<T>?> HasJsonConversion<T>(this PropertyBuilder<List<T>?> property)
    {
        var comparer = new ValueComparer<List<T>?>(
            (a, b) => a == null ? b == null : b != null && a.SequenceEqual(b),
            v => v == null ? 0 : v.Aggregate(17, (h, x) => HashCode.Combine(h, x)),
            v => v == null ? null : v.ToList());
        property.HasConversion(v => ToJson(v), s => FromJson<T>(s), comparer);
        return property;
    }

    public static string? ToJson<T>(List<T>? value) =>
        value == null ? null : JsonSerializer.Serialize(value);

    public static List<T>? FromJson<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<List<T>>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
