// Stand-in for the maker's framework (Telvenor.Data): one command of a batch.
namespace Telvenor.Data;

public class TSqlExec
{
    public string Command { get; set; }
    /// <summary>The object whose properties bind the command's parameters.</summary>
    public object Item { get; set; }
    /// <summary>When set, the new row's id is published as @OutParamName for the later commands.</summary>
    public TSqlOutParams SqlOut { get; set; }
    public TSqlExecType Tip { get; set; }
    /// <summary>The in-memory id of the item, for the caller to match rows after the run.</summary>
    public long TempId { get; set; }
}

public class TSqlOutParams
{
    public string OutParamName { get; set; }
}

public enum TSqlExecType { Default, MasterSofor }

/// <summary>Accepted by the delete helper; the stand-in deletes the row by its key either way.</summary>
public enum DeleteSource { User, All }

/// <summary>Accepted by the update helper; the stand-in updates every column either way.</summary>
public enum UpdateSource { All, DetailOnly }
