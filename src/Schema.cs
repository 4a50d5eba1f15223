/*
 * Small enum sets; Undefined is -1, so default(ISN_InterfaceIdiom) is Phone.
 */
#pragma warning disable 649


public enum ISN_Bool {Yes, No}
public enum ISN_ImageSource {Library, Album, Camera}
public enum ISN_SwipeDirection {Up, Down, Left, Right}


public enum ISN_InterfaceIdiom {
  Phone, Pad, Undefined = -1
}

#pragma warning restore 649
