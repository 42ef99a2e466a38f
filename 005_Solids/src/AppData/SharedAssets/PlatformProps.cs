/*
 * Holds a single static flag, HasBrowser, which starts false.
 */
using System;

namespace selbevex
{
    public class PlatformProps
    {
        public static Boolean HasBrowser = false;
    }
}
