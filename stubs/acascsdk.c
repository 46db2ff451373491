/* Stand-in for the host's native acascsdk.dll (Autodesk shared components): it keeps whether
   the shared components are initialised and put on the search path, as the plug-in asks. */
static unsigned char initialized = 0;
static unsigned char onPath = 0;

unsigned char acutPathIncludesASC(void) { return onPath; }

unsigned char acutInitializeASC(void) { initialized = 1; return 1; }

unsigned char acutUpdatePathForASC(void) { onPath = initialized; return onPath; }

void acutUninitializeASC(void) { initialized = 0; onPath = 0; }
