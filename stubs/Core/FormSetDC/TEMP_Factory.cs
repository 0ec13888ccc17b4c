using Dorrinor.Models;
namespace Dorrinor.Core.FormSetDC;
public class FormSetServiceFactory { public Task<IFormsetService?> CreateAsync(Guid id, Action<FormsetPerformanceMetrics>? cb = null) => throw new NotImplementedException(); public IFormsetService Create(form_form_set s) => throw new NotImplementedException(); }
public static class FormsetHelper { public static Task<object?> GetFormDataAsync(Type t, string id) => throw new NotImplementedException(); }
