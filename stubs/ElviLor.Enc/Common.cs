// Stand-in for the maker's ElviLor.Enc.Common library (not available from any registry):
// only the extension methods that the module calls.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ElviLor.Enc.Common;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// 형식을 자기 자신으로 등록합니다. (요청마다 새 인스턴스)
    /// </summary>
    public static IServiceCollection RegisterService<T>(this IServiceCollection services) where T : class
    {
        services.TryAddTransient<T>();
        return services;
    }
}

public static class ReflectionExtensions
{
    /// <summary>
    /// 인덱서가 아닌 속성과 (includeFields 이면) 필드를 선언 순서대로 반환합니다.
    /// </summary>
    public static MemberInfo[] GetPropertyMembers(this Type type, BindingFlags flags, bool includeFields) =>
        type.GetMembers(flags)
            .Where(m => m is PropertyInfo { CanRead: true } p && p.GetIndexParameters().Length == 0 || includeFields && m is FieldInfo)
            .ToArray();

    public static Type GetActualType(this MemberInfo member) => member switch
    {
        PropertyInfo p => p.PropertyType,
        FieldInfo f => f.FieldType,
        _ => throw new ArgumentException($"{member.MemberType} is neither a property nor a field.", nameof(member))
    };

    public static object? GetValue(this MemberInfo member, object target) => member switch
    {
        PropertyInfo p => p.GetValue(target),
        FieldInfo f => f.GetValue(target),
        _ => throw new ArgumentException($"{member.MemberType} is neither a property nor a field.", nameof(member))
    };

    /// <summary>
    /// 값을 멤버의 형식으로 변환(문자열은 culture 로 해석)해 대입합니다.
    /// </summary>
    public static void SetValue(this MemberInfo member, object? target, object? value, CultureInfo culture)
    {
        var converted = value.ConvertTo(member.GetActualType(), culture);
        switch (member)
        {
            case PropertyInfo p:
                p.SetValue(target, converted);
                break;
            case FieldInfo f:
                f.SetValue(target, converted);
                break;
            default:
                throw new ArgumentException($"{member.MemberType} is neither a property nor a field.", nameof(member));
        }
    }

    /// <summary>
    /// 값을 지정한 형식으로 변환합니다. 이미 그 형식이면 그대로 반환합니다.
    /// </summary>
    public static object? ConvertTo(this object? value, Type type, CultureInfo culture)
    {
        if (value is null || type.IsInstanceOfType(value))
        {
            return value;
        }

        var converter = TypeDescriptor.GetConverter(type);
        if (converter.CanConvertFrom(value.GetType()))
        {
            return converter.ConvertFrom(null, culture, value);
        }

        return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, culture);
    }

    /// <summary>
    /// 더 내려가지 않는 잎 형식(기본형, enum, decimal, 날짜/시간, Guid, includeString 이면 string)인지 판별합니다.
    /// </summary>
    public static bool CheckPrimitive(this Type type, bool includeString)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(DateTimeOffset)
            || t == typeof(TimeSpan) || t == typeof(DateOnly) || t == typeof(TimeOnly) || t == typeof(Guid)
            || includeString && t == typeof(string);
    }

    /// <summary>
    /// 배열의 모든 인덱스 조합을 행 우선 순서로, 각 차원의 하한부터 반환합니다.
    /// </summary>
    public static IEnumerable<int[]> Indices(this Array array)
    {
        if (array.Length == 0)
        {
            yield break;
        }

        var index = new int[array.Rank];
        for (var d = 0; d < array.Rank; d++)
        {
            index[d] = array.GetLowerBound(d);
        }

        while (true)
        {
            yield return (int[])index.Clone();

            var dimension = array.Rank - 1;
            while (dimension >= 0 && ++index[dimension] > array.GetUpperBound(dimension))
            {
                index[dimension] = array.GetLowerBound(dimension);
                dimension--;
            }

            if (dimension < 0)
            {
                yield break;
            }
        }
    }
}
