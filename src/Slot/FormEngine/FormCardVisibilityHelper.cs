/*
 * Wraps the service's two card visibility lookups, self status and effective status, so that
 * callers without a form set service get false instead of a call on null.
 */
using System;
using Dorrinor.Core.FormSetDC;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    internal static class FormCardVisibilityHelper
    {
        public static bool IsSelfVisible(IFormsetService formSetService, Guid cardId, Guid? subCardId)
        {
            // A missing service counts as not visible rather than raising an error.
            if (formSetService == null)
            {
                return false;
            }

            return formSetService.TryGetCardSelfStatus(cardId, subCardId);
        }

        public static bool IsEffectiveVisible(IFormsetService formSetService, Guid cardId, Guid? subCardId)
        {
            if (formSetService == null)
            {
                return false;
            }

            return formSetService.TryGetCardStatus(cardId, subCardId);
        }
    }
}
