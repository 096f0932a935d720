namespace BraleRa.Games.Models;

/// <summary>How cover art is cropped on screen. None means no usable art and a <see cref="TitleTile"/>
/// stands in.</summary>
public enum ArtShape
{
    /// <summary>
    /// As the first member, None is the default value, so an unset shape means no usable art.
    /// </summary>
    None,
    Portrait,
    Landscape,
    Square
}
