namespace MineRa
{
}
