/*
 * Collects the consumable-editing questions of one sub-card so their pending entries can be
 * validated together and saved as a single batch. Questions register themselves keyed by question
 * id. ValidateAsync must run first, because it fills the record set that SaveAsync reads.
 * SaveAsync writes that set in one call, hands each record back to its still-registered question,
 * refreshes linker rules and then raises a value-changed notification.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Components.Question;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

public sealed class ConsumableEditSaveContext
{
    private readonly Dictionary<Guid, DorrinorFormQuestionConsumable> _questions = new();
    /// <summary>
    /// Replaced as a whole by each ValidateAsync call. It holds records only after a fully
    /// successful validation; otherwise it is empty.
    /// </summary>
    private Dictionary<Guid, List<ConsumableUsageDto>> _validatedRecords = new();

    public ConsumableEditSaveContext(Guid subCardId)
    {
        SubCardId = subCardId;
    }

    public Guid SubCardId { get; }

    /// <summary>
    /// Lists the ids from the last successful validation, not the registered questions, copied into
    /// a snapshot array.
    /// </summary>
    public IReadOnlyCollection<Guid> QuestionIds => _validatedRecords.Keys.ToArray();

    private IEnumerable<DorrinorFormQuestionConsumable> ActiveQuestions =>
        _questions.Values.Where(question => question.HasPendingConsumable);

    internal void Register(DorrinorFormQuestionConsumable question)
    {
        // Registering a second instance under the same question id replaces the first.
        _questions[question.Question.id] = question;
    }

    internal void Unregister(DorrinorFormQuestionConsumable question)
    {
        // The reference check stops an older instance that unregisters late from evicting a newer
        // instance registered under the same id.
        if (_questions.TryGetValue(question.Question.id, out var current) && ReferenceEquals(current, question))
            _questions.Remove(question.Question.id);
    }

    public async Task<bool> ValidateAsync()
    {
        var valid = true;
        var records = new Dictionary<Guid, List<ConsumableUsageDto>>();

        // The loop runs over a snapshot array, so a Register or Unregister during an await cannot
        // change the collection being enumerated.
        foreach (var question in ActiveQuestions.ToArray())
        {
            var questionValid = await question.ValidatePendingConsumableAsync();
            if (!questionValid)
            {
                valid = false;
                // Continuing rather than returning means every active question is still validated
                // after one fails.
                continue;
            }

            records[question.Question.id] = question.GetPendingConsumableRecords();
        }

        // All or nothing: if two of three questions pass, the record set becomes empty and a later
        // SaveAsync does nothing.
        _validatedRecords = valid ? records : new Dictionary<Guid, List<ConsumableUsageDto>>();
        return valid;
    }

    public async Task SaveAsync(IConsumableDataService dataService, IFormsetService formService)
    {
        if (_validatedRecords.Count == 0)
            return;

        await dataService.SaveUsageBatchAsync(formService.PatientEventID, _validatedRecords, SubCardId);

        foreach (var savedRecord in _validatedRecords)
        {
            // Records of questions unregistered since validation are still saved, but no question
            // receives them back.
            if (_questions.TryGetValue(savedRecord.Key, out var question))
                question.AcceptPendingConsumable(savedRecord.Value);
        }

        await formService.RefreshLinkerRulesAsync();
        formService.NotifyQuestionValueChanged();
    }
}
