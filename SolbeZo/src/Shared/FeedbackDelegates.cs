/*
 * Callback types: one reports a source and destination pair, the other signals a status update.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.Shared;

public delegate void OnFeedback(int source, int destination);

public delegate void OnStatusUpdate();
