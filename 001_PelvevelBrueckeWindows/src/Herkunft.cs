namespace Pelvevel.Bruecke.Windows;

/// <summary>Herkunft eines Einstellungswerts.</summary>
public enum Herkunft { PolicyComputer = 1, PolicyBenutzer, Benutzer, Installation, Standard }
