namespace BriveRen.Client.MachineCode;

/// <summary>A stable code for this machine, sent with every licence request.</summary>
public interface IMachineCodeProvider
{
    string GetMachineCode();
}
