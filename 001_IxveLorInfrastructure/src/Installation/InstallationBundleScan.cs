using System.IO.Compression;

namespace IxveLor.Infrastructure.Installation;

/// <summary>Имена атрибутов состава поставки.</summary>
public static class PackageContentsAttributes
{
    /// <summary>Код продукта.</summary>
    public const string ProductSlug = "ProductSlug";
}

/// <summary>
/// Что стало с предыдущей копией.
/// </summary>
public enum PreviousCopyDisposition
{
	/// <summary>Удалена.</summary>
	Removed,

	/// <summary>Переименована в сторону.</summary>
	RenamedAside,

	/// <summary>Осталась на месте.</summary>
	Remains,
}

/// <summary>Чья поставка найдена.</summary>
public enum BundleOrigin
{
	/// <summary>
	/// Unknown is the default; Unreadable means the bundle was found but its ownership could not be
	/// read.
	/// </summary>
	Unknown,
	Ours,
	NotOurs,
	Unreadable,
}

/// <summary>Итог чтения компонента поставки.</summary>
public enum ComponentScanState
{
	/// <summary>
	/// Missing and Unreadable are kept apart so a damaged component is not reported as absent.
	/// </summary>
	Unknown,
	Missing,
	Parsed,
	Unreadable,
}

/// <summary>На каком основании найден каталог поставки.</summary>
public enum InstallationBundleBasis
{
	/// <summary>
	/// Unknown is the default; None means the search ran and nothing matched. The Msi values name
	/// the three ways a bundle is located through Windows Installer.
	/// </summary>
	Unknown,
	Record,
	SlugFolder,
	Proven,
	MsiInstallLocation,
	MsiSingleCopy,
	MsiSlugFolder,
	None,
}

/// <summary>Итог поиска каталога поставки.</summary>
public enum InstallationBundleReason
{
	/// <summary>
	/// Ambiguous means more than one candidate was found, so none is chosen.
	/// </summary>
	Unknown,
	Found,
	NotOnDisk,
	Ambiguous,
	Unreadable,
	ProductFolderMissing,
	NoLayout,
	FolderGone,
}

/// <summary>Вид устаревшей поставки.</summary>
public enum StaleBundleKind
{
	/// <summary>
	/// Unknown is the default before a stale copy has been classified.
	/// </summary>
	Unknown,
	ProductCopy,
	OffPanelCopy,
}
