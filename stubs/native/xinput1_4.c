/* Stand-in for xinput1_4.dll, the XInput game pad device: four slots whose state a host sets,
 * and the last motor speeds each slot was sent, which a host reads back. */
#include <string.h>

#define ERROR_DEVICE_NOT_CONNECTED 1167

typedef struct
{
    unsigned short wButtons;
    unsigned char bLeftTrigger, bRightTrigger;
    short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
} XINPUT_GAMEPAD;

typedef struct
{
    unsigned int dwPacketNumber;
    XINPUT_GAMEPAD Gamepad;
} XINPUT_STATE;

typedef struct
{
    unsigned short wLeftMotorSpeed, wRightMotorSpeed;
} XINPUT_VIBRATION;

static int connected[4];
static XINPUT_STATE states[4];
static XINPUT_VIBRATION vibrations[4];

unsigned int XInputGetState(unsigned int slot, XINPUT_STATE *state)
{
    if (slot > 3 || !connected[slot])
        return ERROR_DEVICE_NOT_CONNECTED;
    *state = states[slot];
    return 0;
}

unsigned int XInputSetState(unsigned int slot, XINPUT_VIBRATION *vibration)
{
    if (slot > 3 || !connected[slot])
        return ERROR_DEVICE_NOT_CONNECTED;
    vibrations[slot] = *vibration;
    return 0;
}

/* The host's side: plug a slot in (or out) with the buttons, triggers and sticks it holds. */
void XInputStandInSetState(unsigned int slot, int isConnected, unsigned short buttons,
    unsigned char leftTrigger, unsigned char rightTrigger,
    short thumbLX, short thumbLY, short thumbRX, short thumbRY)
{
    if (slot > 3)
        return;
    connected[slot] = isConnected;
    states[slot].dwPacketNumber++;
    states[slot].Gamepad = (XINPUT_GAMEPAD){ buttons, leftTrigger, rightTrigger,
        thumbLX, thumbLY, thumbRX, thumbRY };
    if (!isConnected)
        memset(&vibrations[slot], 0, sizeof(vibrations[slot]));
}

void XInputStandInGetVibration(unsigned int slot, unsigned short *left, unsigned short *right)
{
    *left = slot > 3 ? 0 : vibrations[slot].wLeftMotorSpeed;
    *right = slot > 3 ? 0 : vibrations[slot].wRightMotorSpeed;
}
