namespace IxlaVo.AspNetCore.Models;

/// <summary>
/// Entity addressed by a Guid and by a unique slug
/// </summary>
public class SlugableEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Slug { get; set; } = "";
}
