/*
 * Declares an empty class ESNfs with only a public parameterless constructor.
 */
namespace GaldeNix {
public class ESNfs {
  public ESNfs() {
  }
}
}
