/* Stand-in for the game's GameAssembly: placeholder compiled bodies of SmartPingManager.SmartPing
   and SmartPingManager.PingLocationRpc. The plug-in only inspects them; nothing calls them. */

int SmartPing(int range)
{
    int found = 0;
    for (int i = 0; i < range; i++) found += i * 3;
    return found;
}

double PingLocationRpc(unsigned long client, double x, double y, double z)
{
    return (double)client + x * 2 + y * 3 + z * 5;
}
