/*
 * Holds one mutable static flag, true by default, saying whether registration needs a verification
 * code.
 */
using System;

namespace ObroTia.Global
{
    public static class AppGlobalSetting
    {
        /// <summary>
        /// 是否需要获取验证码，Android不需要，iOS需要
        /// </summary>
        public static Boolean RegisterNeedVerifyCode = true;
    }
}
