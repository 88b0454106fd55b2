/*
 * Immutable record holding one token test's outcome, summary and ordered step texts.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

using System;
using System.Collections.Generic;

public sealed record TokenTestResultDto(
    DateTimeOffset At,
    bool Succeeded,
    string Summary,
    IReadOnlyList<string> Steps);
