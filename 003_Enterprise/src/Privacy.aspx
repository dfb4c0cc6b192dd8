<%@ Page Title="Privacy" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.Privacy" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Privacy</h1>
</asp:Content>
