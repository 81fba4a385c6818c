namespace IxlaVo.AspNetCore.Services.Images;

/// <summary>
/// Optional image service of the host, set up by UseManagedPages when registered
/// </summary>
public interface IImages
{
    void Setup();
}
