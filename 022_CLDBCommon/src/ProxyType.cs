/*
 * Two values, esProxyTypeNone 0 and esProxyTypeHttp 1; Disable is another name for 0.
 */
namespace CLDBCommon;

public enum ProxyType {
  esProxyTypeNone,
  esProxyTypeHttp,
  Disable = esProxyTypeNone,
}
