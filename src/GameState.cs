/*
 * Holds the per-game values read by the lighting code. Hp defaults to 100, while Clip, Mana and
 * Fuel default to -1. Clone copies every field; all are value types or strings.
 */
namespace DeviceBattery;

/// <summary>各游戏原版公开格式翻译出的状态。</summary>
sealed class GameState
{
    public GameState Clone() => (GameState)MemberwiseClone();
    public string? Game;
    public double Hp = 100;
    public bool Dead;
    public int Clip = -1;
    public double Mana = -1;
    public double Fuel = -1;
    public double RespawnLeft, RespawnTotal;
    public double Flashed;
    public int ClipMax;
    public double Burning;
    public bool Freeze;
    public double Money;
    public double BombAt;
    public bool Engine, BlinkL, BlinkR, ParkBrake, FuelWarn;
    public double Rpm, Brake;
    public int Beam;
}
