/*
 * Numbers three operations from 1: eBindUser 1, eUnbindUser 2, eOtpAuth 3.
 */
namespace CLDBCommon;

public enum CESBASE_OTPPROC_ENUM {
  eBindUser = 1,
  eUnbindUser,
  eOtpAuth
}
