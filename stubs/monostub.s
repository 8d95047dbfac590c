# Stand-in for the engine's Mono runtime (mono.dll): only its GC-disable counter GC_dont_gc
# and the x64 code of GC_disable / GC_enable that raises and lowers it, written as bytes so
# that the same module is built on x86 and Arm. The code is never run: the plug-in finds it
# by its bytes and reads the counter's address from it.
    .text
GC_disable:
    .byte 0xFF, 0x15                # call [rip+disp32] (the lock)
    .long 0
    .byte 0xFF, 0x05                # inc dword [rip+disp32] on GC_dont_gc
    .long .Lcounter - (. + 4)
    .byte 0xC3                      # ret
GC_enable:
    .byte 0xFF, 0x15                # call [rip+disp32] (the lock)
    .long 0
    .byte 0xFF, 0x0D                # dec dword [rip+disp32] on GC_dont_gc
    .long .Lcounter - (. + 4)
    .byte 0xC3                      # ret

    .data
    .globl GC_dont_gc
    .type GC_dont_gc, %object
    .size GC_dont_gc, 4
GC_dont_gc:
.Lcounter:
    .long 0                         # while above 0 the collector stays off

    .section .note.GNU-stack, "", %progbits
