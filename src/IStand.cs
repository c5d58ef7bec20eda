/// <summary>
/// A piece's stand, which follows its piece: Drumkit calls UpdateStand after it moves a piece.
/// </summary>
public interface IStand
{
    void UpdateStand();
}
