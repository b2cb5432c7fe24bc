/*
 * Describes one tour step: a control found on demand, a title, text and optional enter and leave
 * actions.
 */
using System;
using System.Windows.Forms;

namespace Pelravia;

sealed record TourStep(Func<Control?> Target, string Title, string Text,
    Action? Enter = null, Action? Leave = null);
