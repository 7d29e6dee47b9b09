namespace CS2Monitor.ViewModels;

/// <summary>Строка списка карточек: или строка-заголовок группы (<see cref="IsHeader"/>), или карточка
/// (<see cref="Card"/>) — плоский список строк заменяет WPF <c>CollectionViewGroup</c>; переключение
/// свёрнутости — просто пересборка этого же плоского списка из тех же <see cref="AccountCard"/>.</summary>
public sealed class AccountListRow
{
    /// <summary>
    /// A row is either a header or a card: on a header, Card is null; on a card row, Header, Count
    /// and IsExpanded keep their defaults.
    /// </summary>
    public bool IsHeader { get; init; }

    /// <summary>Название группы; для карточек без группы — переданная подпись.</summary>
    public string Header { get; init; } = string.Empty;

    /// <summary>Ключ группы (<see cref="AccountListBuilder.UngroupedKey"/> для карточек без группы) — сверяется со свёрнутыми группами.</summary>
    public string GroupKey { get; init; } = string.Empty;

    /// <summary>Число карточек в группе (заголовок «... (N)») — только для <see cref="IsHeader"/>.</summary>
    public int Count { get; init; }

    /// <summary>Цвет группы (hex); пустое — цвет по умолчанию.</summary>
    public string GroupColorHex { get; init; } = string.Empty;

    /// <summary>Группа раскрыта (карточки видны) — только для <see cref="IsHeader"/>.</summary>
    public bool IsExpanded { get; init; } = true;

    /// <summary>Карточка аккаунта — только для строки-карточки.</summary>
    public AccountCard? Card { get; init; }

    /// <summary>
    /// A header with zero cards shows only its label, without "(0)"; a card row with no card gives
    /// an empty string.
    /// </summary>
    public override string ToString()
        => IsHeader
            ? (Count > 0 ? $"{Header} ({Count})" : Header)
            : Card?.PickerLabel ?? string.Empty;
}
