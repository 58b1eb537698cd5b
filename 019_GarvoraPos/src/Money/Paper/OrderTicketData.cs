namespace Garvora.Pos.Money.Paper;
