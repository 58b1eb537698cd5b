namespace Garvora.Pos.Design.Session;
