namespace BelsaLor;

/// <summary>Whether the machine is plugged in.</summary>
public enum PowerSource { Unknown, Mains, Battery }
