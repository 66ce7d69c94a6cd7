namespace LorroNo.Launcher.UI;

/// <summary>Un compte ajouté au launcher : identifiant, pseudo et jeton de session.</summary>
internal sealed class TeamAccount
{
    public string Login { get; init; } = "";
    public string Nickname { get; set; } = "";
    public string Token { get; init; } = "";

    public override string ToString() => string.IsNullOrEmpty(Nickname) ? Login : $"{Nickname} ({Login})";
}

/// <summary>Un personnage d'un des comptes, pour la Bourse.</summary>
internal sealed class PersonnageBourse
{
    public string Token { get; init; } = "";
    public long CharacterId { get; init; }
    public string Nom { get; init; } = "";
    public int Niveau { get; init; }
    public long Kamas { get; init; }

    public override string ToString() => $"{Nom} (niv. {Niveau})";
}

/// <summary>Un personnage d'un des comptes, pour le Marché.</summary>
internal sealed class PersonnageAVendre
{
    public string Token { get; init; } = "";
    public long CharacterId { get; init; }
    public string Nom { get; init; } = "";
    public int Niveau { get; init; }

    public override string ToString() => $"{Nom} (niv. {Niveau})";
}
