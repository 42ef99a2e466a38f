global using dorvezo;          // TriggerFX for the V3 code
global using dorvezo.Screens;  // IScreen for the V3 code
