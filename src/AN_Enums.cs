/// <summary>
/// Enum sets for plist value kinds, camera and gallery image formats, capture size, dialog themes
/// and results, a yes/no flag, gradient direction and mode, and fitting; every member is numbered
/// implicitly from 0.
/// </summary>
public enum ISD_PlistValueTypes {
		String, 
		Integer,
		Float,
		Boolean,
		Array, 
		Dictionary
	}


public enum AndroidCameraImageFormat {JPG, PNG}

public enum IOSGalleryLoadImageFormat {PNG, JPEG}

public enum AN_CameraCaptureType {Thumbnail, FullSizePhoto}

public enum AndroidDialogTheme {ThemeDeviceDefaultDark, ThemeDeviceDefaultLight, ThemeHoloDark, ThemeHoloLight, ThemeTraditional}

public enum AndroidDialogResult {YES, NO, RATED, REMIND, DECLINED, CLOSED}

/// <summary>
/// Yes is 0, so default(AN_Bool) is Yes, not No.
/// </summary>
public enum AN_Bool {Yes, No}

public enum GradientDir {Vertical, Horizontal, DiagonalLeftToRight, DiagonalRightToLeft}

public enum GradientMode {Global, Local}

public enum FittingType {FitHeight, FitWidth, FitBoth}
