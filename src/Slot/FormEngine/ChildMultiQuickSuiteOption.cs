/*
 * Immutable record holding an Id, a Name and an integer SortOrder, compared by value.
 */
using System;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

public sealed record ChildMultiQuickSuiteOption(Guid Id, string Name, int SortOrder);
