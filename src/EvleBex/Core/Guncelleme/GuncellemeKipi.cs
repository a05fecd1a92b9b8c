namespace EvleBex.Core.Guncelleme;

/// <summary>Servisin güncellemelerle ne yapacağı.</summary>
public enum GuncellemeKipi
{
    /// <summary>Güncelleme denetlenmez.</summary>
    Kapali,
    /// <summary>Yeni sürüm bulunursa indirilir, doğrulanır ve sessizce kurulur.</summary>
    Otomatik,
}
