namespace DalviBex.Ui;

/// <summary>Jednostka, w której program podaje i przyjmuje kąty: stopnie albo grady (400ᵍ w pełnym kącie).</summary>
public enum JednostkaKata
{
    Stopnie,
    /// <summary>
    /// A full turn is 400 grads, so a right angle is 100ᵍ.
    /// </summary>
    Grady,
}
