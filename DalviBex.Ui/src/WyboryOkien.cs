namespace DalviBex.Ui;

/// <summary>Sposób podziału działki — kolejność jak na liście okna <see cref="OknoPodzialuStart"/>.</summary>
public enum SposobPodzialu { NaPoleRownolegle, NaSzerokoscProstopadle, PrzyjecieDzialekProjektowanych }

/// <summary>Decyzja podjęta w oknie <see cref="OknoPodsumowaniaPodzialu"/>.</summary>
public enum DecyzjaPodsumowania { Wroc, Zatwierdz, Wycofaj }

/// <summary>Decyzja podjęta w oknie <see cref="OknoPodzialu"/> przy kolejnej granicy.</summary>
public enum DecyzjaPodzialu { WyznaczGranice, CofnijGranice, ResztaOstatnia, Anuluj }

/// <summary>Wariant eksportu DXF: wierny wygląd mapy albo czysta geometria (warstwy = klasy obiektów).</summary>
public enum WariantDxf { Wierny, Geometria }
