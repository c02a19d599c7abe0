namespace SolnoRio.Loader.Core;

/// <summary>A vital of the agent state, with how sure the agent is of it; no value when it has none.</summary>
public sealed record VitalField(FieldValidity Validity, Vital? Value);
