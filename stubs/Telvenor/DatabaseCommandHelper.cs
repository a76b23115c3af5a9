// Stand-in for the maker's framework (Telvenor.Data): builds insert, update and delete text from an
// entity. Table from [Table], else "Tbl" + class name; parameters @PropertyName; keys from [Key]
// (those that hold a value), else Id; [NotMapped] and non-scalar properties are left out. Id is
// left to the database on insert.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using Telvenor.Model.General;

namespace Telvenor.Data;

public static class DatabaseCommandHelper
{
    public static string TableName(Type type) =>
        type.GetCustomAttribute<TableAttribute>(true)?.Name ?? "Tbl" + type.Name;

    public static IEnumerable<PropertyInfo> Columns(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsScalar(p.PropertyType)
                        && !System.Attribute.IsDefined(p, typeof(NotMappedAttribute), true));

    public static IEnumerable<PropertyInfo> Keys(Type type)
    {
        var keys = Columns(type).Where(p => System.Attribute.IsDefined(p, typeof(KeyAttribute), true)).ToList();
        return keys.Count > 0 ? keys : Columns(type).Where(p => p.Name == "Id");
    }

    public static bool IsScalar(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
               || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid);
    }

    public static string TakeInsertCommand<T>(this T entity)
    {
        var cols = Columns(entity.GetType()).Where(p => p.Name != "Id").Select(p => p.Name).ToList();
        return $"insert into {TableName(entity.GetType())} ({string.Join(",", cols)}) values ({string.Join(",", cols.Select(c => "@" + c))})";
    }

    public static string TakeUpdateCommand<T>(this T entity, UpdateSource source = default)
    {
        var keys = Keys(entity.GetType()).Select(p => p.Name).ToList();
        var cols = Columns(entity.GetType()).Select(p => p.Name).Where(c => c != "Id" && !keys.Contains(c));
        return $"update {TableName(entity.GetType())} set {string.Join(",", cols.Select(c => $"{c} = @{c}"))} where {Where(entity)}";
    }

    public static string TakeDeleteCommand<T>(this T entity, DeleteSource source = default) =>
        $"delete from {TableName(entity.GetType())} where {Where(entity)}";

    /// <summary>The keys that hold a value: a key left null widens the command to every row that matches the others.</summary>
    static string Where(object entity) =>
        string.Join(" AND ", Keys(entity.GetType()).Where(k => k.GetValue(entity) != null).Select(k => $"{k.Name} = @{k.Name}"));

    /// <summary>Stamps the token's company, firm and branch on the entity.</summary>
    public static void SetTokenForInsert<T>(this T entity, TokenInfo tokenInfo) => Stamp(entity, tokenInfo);

    public static void SetTokenForDelete<T>(this T entity, TokenInfo tokenInfo) => Stamp(entity, tokenInfo);

    static void Stamp(object entity, TokenInfo token)
    {
        foreach (var (name, value) in new[] { ("IsletmeId", token.IsletmeKodu), ("FirmaId", token.FirmaKodu), ("SubeId", token.SubeKodu) })
        {
            var p = entity.GetType().GetProperty(name);
            if (p != null && p.CanWrite)
                p.SetValue(entity, Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
        }
    }
}
