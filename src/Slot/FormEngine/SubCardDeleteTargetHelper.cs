/*
 * Resolves which card and sub-card pairs to delete for one sub-card. It looks up a public instance
 * method named GetSubCardDeleteTargets(Guid, Guid) on the service's runtime type through
 * reflection. When that method is absent, returns an unexpected type or yields nothing, the single
 * input pair is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dorrinor.Core.FormSetDC;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    internal static class SubCardDeleteTargetHelper
    {
        public static IReadOnlyList<(Guid CardId, Guid SubCardId)> GetDeleteTargets(
            IFormsetService service,
            Guid cardId,
            Guid subCardId)
        {
            var fallback = new List<(Guid CardId, Guid SubCardId)>
            {
                (cardId, subCardId)
            };

            var method = service.GetType().GetMethod(
                "GetSubCardDeleteTargets",
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                types: new[] { typeof(Guid), typeof(Guid) },
                modifiers: null);
            // The pattern covers a missing method, because Invoke is then skipped and the result
            // is null, as well as a null or non-tuple result. Tuple element names do not exist at
            // runtime, so any sequence of Guid pairs matches.
            if (method?.Invoke(service, new object[] { cardId, subCardId }) is not IEnumerable<(Guid CardId, Guid SubCardId)> targets)
            {
                return fallback;
            }

            var result = targets.Distinct().ToList();
            // Duplicates are dropped, so [(A,1),(A,1),(B,2)] becomes [(A,1),(B,2)]. An empty
            // sequence falls back to the input pair.
            return result.Count > 0 ? result : fallback;
        }
    }
}
